// Stand-in for the host's queued job base (Rendario.Applications.Common).
using System.Threading;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// A job for a <see cref="QueuedJobWorker{T}"/>; the worker sets its running state.
    /// </summary>
    public class QueuedJob
    {
        /// <summary>
        /// Creates a job that is neither running nor finished.
        /// </summary>
        public QueuedJob()
        {
            this.Finished = new ManualResetEvent(false);
        }

        /// <summary>
        /// True while the worker runs the job.
        /// </summary>
        public bool Running { get; set; }

        /// <summary>
        /// Signalled when the worker has finished running the job.
        /// </summary>
        public ManualResetEvent Finished { get; }
    }
}
