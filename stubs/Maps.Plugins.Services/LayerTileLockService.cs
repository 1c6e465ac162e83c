// Stand-in for the host application's layer lock key (Maps.Plugins.Services).
using System;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// The key of a taken layer lock; it releases the lock once, on ClearLocks or Dispose.
    /// </summary>
    public class LayerTileLockService : IDisposable
    {
        private Action release;

        /// <summary>
        /// Creates the key of a lock that the given action releases.
        /// </summary>
        public LayerTileLockService(Action release)
        {
            this.release = release;
        }

        /// <summary>
        /// Releases the lock, if not yet released.
        /// </summary>
        public void ClearLocks()
        {
            System.Threading.Interlocked.Exchange(ref this.release, null)?.Invoke();
        }

        /// <summary>
        /// Releases the lock, if not yet released.
        /// </summary>
        public void Dispose()
        {
            this.ClearLocks();
        }
    }
}
