// Stand-in for the host's queued job worker (Rendario.Applications.Common): a job queue processed by one background thread.
using System;
using System.Collections.Generic;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Processes queued jobs one at a time on its own background thread, started by the constructor.
    /// A job stays at the head of the queue while <see cref="DoWork"/> runs on it. The enqueued and
    /// dequeued hooks and events are raised exactly once per job, the enqueued ones first, and never
    /// while the queue lock is held.
    /// </summary>
    /// <typeparam name="T">Job type.</typeparam>
    public abstract class QueuedJobWorker<T> : IQueuedJobWorker<T>
        where T : QueuedJob
    {
        private readonly object sync = new object();
        private readonly List<T> queue = new List<T>();

        // Jobs whose enqueued hooks are still being raised; the worker does not take them yet.
        private readonly HashSet<T> unannounced = new HashSet<T>(ReferenceEqualityComparer.Instance);

        // Unannounced jobs removed by DequeueJobs; their enqueuer raises the dequeued hooks afterwards.
        private readonly HashSet<T> removedBeforeAnnounced = new HashSet<T>(ReferenceEqualityComparer.Instance);

        private readonly Thread thread;
        private bool suspended;
        private bool stopped;

        /// <summary>
        /// Creates the worker and starts its thread.
        /// </summary>
        protected QueuedJobWorker()
        {
            this.thread = new Thread(this.Run)
            {
                IsBackground = true,
                Name = this.GetType().Name,
            };
            this.thread.Start();
        }

        /// <inheritdoc/>
        public event EventHandler<EventArgs<T>> JobEnqueued;

        /// <inheritdoc/>
        public event EventHandler<EventArgs<T>> JobDequeued;

        /// <inheritdoc/>
        public void EnumerateJobs(Action<T> visitor)
        {
            T[] snapshot;
            lock (this.sync)
            {
                snapshot = this.queue.ToArray();
            }

            foreach (T job in snapshot)
            {
                visitor(job);
            }
        }

        /// <inheritdoc/>
        public void EnqueueJobs(IEnumerable<T> jobs)
        {
            foreach (T job in jobs)
            {
                this.EnqueueJob(job);
            }
        }

        /// <inheritdoc/>
        public void DequeueJobs(IEnumerable<T> jobs)
        {
            var removed = new List<T>();
            lock (this.sync)
            {
                foreach (T job in jobs)
                {
                    int index = this.IndexOf(job);
                    if (index < 0)
                    {
                        continue;
                    }

                    this.queue.RemoveAt(index);
                    if (this.unannounced.Contains(job))
                    {
                        this.removedBeforeAnnounced.Add(job);
                    }
                    else
                    {
                        removed.Add(job);
                    }
                }
            }

            foreach (T job in removed)
            {
                this.RaiseDequeued(job);
            }
        }

        /// <inheritdoc/>
        public bool IsBusy()
        {
            lock (this.sync)
            {
                return this.queue.Count > 0;
            }
        }

        /// <inheritdoc/>
        public bool IsReady()
        {
            lock (this.sync)
            {
                return !this.suspended && !this.stopped;
            }
        }

        /// <inheritdoc/>
        public void Stop()
        {
            lock (this.sync)
            {
                this.stopped = true;
                Monitor.PulseAll(this.sync);
            }

            if (Thread.CurrentThread != this.thread)
            {
                this.thread.Join();
            }
        }

        /// <summary>
        /// Stops the worker.
        /// </summary>
        public void Dispose()
        {
            this.Stop();
        }

        /// <summary>
        /// Adds a job at the tail of the queue, then raises <see cref="OnJobEnqueued"/> and <see cref="JobEnqueued"/>.
        /// </summary>
        protected void EnqueueJob(T job)
        {
            lock (this.sync)
            {
                this.queue.Add(job);
                this.unannounced.Add(job);
            }

            this.OnJobEnqueued(job);
            this.JobEnqueued?.Invoke(this, new EventArgs<T>(job));

            bool removedMeanwhile;
            lock (this.sync)
            {
                this.unannounced.Remove(job);
                removedMeanwhile = this.removedBeforeAnnounced.Remove(job);
                Monitor.PulseAll(this.sync);
            }

            if (removedMeanwhile)
            {
                this.RaiseDequeued(job);
            }
        }

        /// <summary>
        /// The job at the head of the queue (the running one while it is still queued), or null.
        /// </summary>
        protected T PeekFirst()
        {
            lock (this.sync)
            {
                return this.queue.Count > 0 ? this.queue[0] : null;
            }
        }

        /// <summary>
        /// The job queued after the given one, or null.
        /// </summary>
        protected T PeekNext(T job)
        {
            lock (this.sync)
            {
                int index = this.IndexOf(job);
                return index >= 0 && index + 1 < this.queue.Count ? this.queue[index + 1] : null;
            }
        }

        /// <summary>
        /// Stops taking jobs; the queued ones are kept.
        /// </summary>
        protected void Suspend()
        {
            lock (this.sync)
            {
                this.suspended = true;
            }
        }

        /// <summary>
        /// Runs a job on the worker thread.
        /// </summary>
        /// <returns>True when done, false when failed.</returns>
        protected abstract bool DoWork(T job);

        /// <summary>
        /// Called once after a job was added.
        /// </summary>
        protected virtual void OnJobEnqueued(T job)
        {
        }

        /// <summary>
        /// Called once after a job was removed.
        /// </summary>
        protected virtual void OnJobDequeued(T job)
        {
        }

        private void Run()
        {
            while (true)
            {
                T job;
                lock (this.sync)
                {
                    while (!this.stopped
                        && (this.suspended || this.queue.Count == 0 || this.unannounced.Contains(this.queue[0])))
                    {
                        Monitor.Wait(this.sync);
                    }

                    if (this.stopped)
                    {
                        return;
                    }

                    job = this.queue[0];
                    job.Running = true;
                    job.Finished.Reset();
                }

                try
                {
                    this.DoWork(job);
                }
                catch (Exception)
                {
                    // A throwing job counts as failed; the worker goes on with the next one.
                }

                bool removedHere;
                lock (this.sync)
                {
                    int index = this.IndexOf(job);
                    removedHere = index >= 0;
                    if (removedHere)
                    {
                        this.queue.RemoveAt(index);
                    }
                }

                job.Finished.Set();
                job.Running = false;

                if (removedHere)
                {
                    this.RaiseDequeued(job);
                }
            }
        }

        private void RaiseDequeued(T job)
        {
            this.OnJobDequeued(job);
            this.JobDequeued?.Invoke(this, new EventArgs<T>(job));
        }

        private int IndexOf(T job)
        {
            for (int i = 0; i < this.queue.Count; i++)
            {
                if (ReferenceEquals(this.queue[i], job))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
