// Stand-in for the host's queued job worker interface (Rendario.Applications.Common).
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// A queue of jobs processed one at a time by a worker thread.
    /// </summary>
    /// <typeparam name="T">Job type.</typeparam>
    public interface IQueuedJobWorker<T> : IDisposable
        where T : QueuedJob
    {
        /// <summary>
        /// Raised once for each job added to the queue.
        /// </summary>
        event EventHandler<EventArgs<T>> JobEnqueued;

        /// <summary>
        /// Raised once for each job removed from the queue, after work or by <see cref="DequeueJobs"/>.
        /// </summary>
        event EventHandler<EventArgs<T>> JobDequeued;

        /// <summary>
        /// Visits a snapshot of the queued jobs in order, the running one first.
        /// </summary>
        void EnumerateJobs(Action<T> visitor);

        /// <summary>
        /// Adds the jobs at the tail of the queue.
        /// </summary>
        void EnqueueJobs(IEnumerable<T> jobs);

        /// <summary>
        /// Removes the given jobs from the queue, the running one included.
        /// </summary>
        void DequeueJobs(IEnumerable<T> jobs);

        /// <summary>
        /// True while jobs are queued.
        /// </summary>
        bool IsBusy();

        /// <summary>
        /// True unless the worker is suspended or stopped.
        /// </summary>
        bool IsReady();

        /// <summary>
        /// Ends the worker thread; queued jobs are kept.
        /// </summary>
        void Stop();
    }
}
