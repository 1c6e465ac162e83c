// Stand-in for the host application's folder configuration contract (Maps.Plugins.Interfaces.Services).
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Tells where the application keeps its files.
    /// </summary>
    public interface IConfigurationProvider
    {
        /// <summary>
        /// The folder that holds the layer's metadata.
        /// </summary>
        string GetLayerMetaDataFolder(IImageLayer layer);
    }
}
