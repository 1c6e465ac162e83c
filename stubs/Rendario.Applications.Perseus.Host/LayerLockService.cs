// Stand-in for the host application's layer lock service (Rendario.Applications.Perseus.Host).
using System;
using System.Collections.Concurrent;
using System.Threading;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// One write lock per layer; a taken lock is released through the key it returned.
    /// </summary>
    public class LayerLockService : ILayerLockService
    {
        private readonly ConcurrentDictionary<Guid, SemaphoreSlim> locks = new ConcurrentDictionary<Guid, SemaphoreSlim>();

        /// <summary>
        /// The lock of the layer with the given Guid.
        /// </summary>
        public ILayerLock this[Guid layerGuid]
        {
            get { return new LayerLock(this.locks.GetOrAdd(layerGuid, guid => new SemaphoreSlim(1, 1))); }
        }

        /// <summary>
        /// True while the layer's lock is taken.
        /// </summary>
        public bool IsLocked(Guid layerGuid)
        {
            return this.locks.TryGetValue(layerGuid, out SemaphoreSlim semaphore) && semaphore.CurrentCount == 0;
        }

        private sealed class LayerLock : ILayerLock
        {
            private readonly SemaphoreSlim semaphore;

            public LayerLock(SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            public IDisposable WaitForLock(TimeSpan timeout, LayerPermission permission)
            {
                if (!this.semaphore.Wait(timeout))
                {
                    throw new TimeoutException("The layer stayed locked for " + timeout + ".");
                }

                return new LayerTileLockService(() => this.semaphore.Release());
            }
        }
    }
}
