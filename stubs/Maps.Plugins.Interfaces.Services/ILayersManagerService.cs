// Stand-in for the host application's layers manager contract (Maps.Plugins.Interfaces.Services).
using System;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Finds the layers of the open project.
    /// </summary>
    public interface ILayersManagerService
    {
        /// <summary>
        /// Returns the layer with the given Guid, or null.
        /// </summary>
        IImageLayer FindLayer(Guid layerGuid);
    }
}
