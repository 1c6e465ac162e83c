// Stand-in for the host application's registration watcher contract (Rendario.Applications.Perseus.Interfaces).
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Reports the progress of one layer's registration until it ends.
    /// </summary>
    public interface IRegistrationWatcher
    {
        /// <summary>
        /// Raised with a description of the current activity.
        /// </summary>
        event EventHandler<string> ProgressActivityChanged;

        /// <summary>
        /// Raised with the progress, 0 to 100.
        /// </summary>
        event EventHandler<double> ProgressChanged;

        /// <summary>
        /// Starts watching.
        /// </summary>
        void Start();

        /// <summary>
        /// Blocks until the watching has ended.
        /// </summary>
        void Wait();
    }
}
