// Stand-in for the host application's tile layer manager (Rendario.Applications.Perseus.Host).
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Serves tile layers, whose tiles can be registered.
    /// </summary>
    public class TileLayerManager : ITileLayerManager
    {
        /// <summary>
        /// True for a tile layer.
        /// </summary>
        public bool CanServe(IImageLayer layer)
        {
            return layer is LayerAdapter adapter && adapter.Layer is TileLayer;
        }

        /// <summary>
        /// Always true: tile layers support registration.
        /// </summary>
        public bool IsRegistrationSupported(IImageLayer layer)
        {
            return true;
        }
    }
}
