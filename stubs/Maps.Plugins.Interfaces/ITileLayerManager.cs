// Stand-in for the host application's tile layer manager contract (Maps.Plugins.Interfaces).
namespace Maps.Plugins.Interfaces
{
    /// <summary>
    /// Serves one kind of tile layer.
    /// </summary>
    public interface ITileLayerManager
    {
        /// <summary>
        /// True when the manager serves the layer.
        /// </summary>
        bool CanServe(IImageLayer layer);

        /// <summary>
        /// True when the layer's tiles can be registered.
        /// </summary>
        bool IsRegistrationSupported(IImageLayer layer);
    }
}
