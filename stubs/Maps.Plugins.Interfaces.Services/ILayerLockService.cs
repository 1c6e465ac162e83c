// Stand-in for the host application's layer lock contracts (Maps.Plugins.Interfaces.Services).
using System;
using Maps.Plugins.Data;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Hands out the locks of layers.
    /// </summary>
    public interface ILayerLockService
    {
        /// <summary>
        /// The lock of the layer with the given Guid.
        /// </summary>
        ILayerLock this[Guid layerGuid] { get; }
    }

    /// <summary>
    /// The lock of one layer.
    /// </summary>
    public interface ILayerLock
    {
        /// <summary>
        /// Takes the lock, waiting up to the timeout; disposing the returned key releases it.
        /// </summary>
        IDisposable WaitForLock(TimeSpan timeout, LayerPermission permission);
    }
}
