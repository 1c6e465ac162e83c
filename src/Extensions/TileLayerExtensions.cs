using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Common.Services;

namespace Rendario.Applications.Perseus.StitchManager.Extensions
{
    /// <summary>
    /// Extension methods on the host's tile layer.
    /// </summary>
    public static class TileLayerExtensions
    {
        /// <summary>
        /// True while the running acquisition job holds the layer.
        /// </summary>
        public static bool IsLockedByAcquisition(this TileLayer tileLayer)
        {
            return MapsServices.GetService<IAcquisitionJobDirector>().IsLayerInRunningJob<IAcquisitionJob>(tileLayer.Guid);
        }
    }
}
