/*
 * Reports progress for one tile layer's queued registration and optimization work, and blocks a
 * background run until that work is gone or the run is cancelled. On start it subscribes to the
 * enqueue and dequeue events of both queues, counts the layer's pending jobs and takes that count
 * as the total. Each later event for the layer recounts the jobs, grows the total on enqueue and
 * republishes progress. When a recount reaches zero the finish event is set, which lets the wait
 * in RunInternal return, and finishing unsubscribes all four handlers.
 */
using System;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Various;

namespace Rendario.Applications.Perseus.StitchManager
{
    public class RegistrationWatcher : BackgroundProcess, IRegistrationWatcher
    {
        /// <summary>
        /// Guards the recount and the progress calculation so both read a matching remainingJobs
        /// and allJobs.
        /// </summary>
        readonly object syncLock = new();

        /// <summary>
        /// Set once no job for the layer remains in either queue, and never reset afterwards.
        /// </summary>
        readonly ManualResetEvent finishEvent = new(false);
        readonly ManualResetEvent cancelEvent = new(false);
        /// <summary>
        /// ///////////////////// EVENTS //////////////////////
        /// </summary>
        public event EventHandler<string> ProgressActivityChanged;
        /// <summary>
        /// ///////////////////// FIELDS //////////////////////
        /// </summary>
        ITileRegistrar registrar;
        QueuedJobWorker<OptomizeJob> optimizer;
        Guid tileLayerGuid;
        /// <summary>
        /// Pending jobs for this layer across both queues, recomputed from zero by UpdateNumJobs.
        /// </summary>
        int remainingJobs;
        /// <summary>
        /// Denominator for progress: the pending count at start plus one for each later enqueue for
        /// this layer.
        /// </summary>
        int allJobs;

        #region CONSTRUCTORS
        public RegistrationWatcher(ITileRegistrar registrar, QueuedJobWorker<OptomizeJob> optimizer, Guid tileLayerGuid)
        {
            this.registrar = registrar;
            this.optimizer = optimizer;
            this.tileLayerGuid = tileLayerGuid;
        }
        #endregion

        #region BACKGROUNDPROCESS
        protected override void OnStarted()
        {
            base.OnStarted();

            this.registrar.JobEnqueued += new EventHandler<EventArgs<TileRegistrationJob>>(registrar_JobEnqueued);
            this.registrar.JobDequeued += new EventHandler<EventArgs<TileRegistrationJob>>(registrar_JobDequeued);

            this.optimizer.JobEnqueued += new EventHandler<EventArgs<OptomizeJob>>(optomizer_JobEnqueued);
            this.optimizer.JobDequeued += new EventHandler<EventArgs<OptomizeJob>>(optomizer_JobDequeued);

            this.UpdateNumJobs();
            // Because the total equals the count just taken, the first progress report is 0.
            this.allJobs = this.remainingJobs;
            this.UpdateProgress();
        }
        protected override void OnFinished()
        {
            this.registrar.JobEnqueued -= new EventHandler<EventArgs<TileRegistrationJob>>(registrar_JobEnqueued);
            this.registrar.JobDequeued -= new EventHandler<EventArgs<TileRegistrationJob>>(registrar_JobDequeued);

            this.optimizer.JobEnqueued -= new EventHandler<EventArgs<OptomizeJob>>(optomizer_JobEnqueued);
            this.optimizer.JobDequeued -= new EventHandler<EventArgs<OptomizeJob>>(optomizer_JobDequeued);

            base.OnFinished();
        }
        protected override void OnCancel()
        {
            base.OnCancel();
            // Releases the wait in RunInternal even while jobs remain.
            this.cancelEvent.Set();
        }
        #endregion

        private void UpdateNumJobs()
        {
            lock (this.syncLock)
            {
                this.remainingJobs = 0;
                // Only jobs whose layer Guid matches are counted, and other layers' jobs in the
                // same queues are ignored.
                this.registrar.EnumerateJobs((job) =>
                {
                    if (job.TileLayer.Guid == this.tileLayerGuid)
                    {
                        this.remainingJobs++;
                    }
                });
                this.optimizer.EnumerateJobs((job) =>
                {
                    if (job.TileLayer.Guid == this.tileLayerGuid)
                    {
                        this.remainingJobs++;
                    }
                });
                // If nothing is pending at start, the event is set at once and the run ends right
                // away.
                if (this.remainingJobs == 0)
                {
                    this.finishEvent.Set();
                }
            }
        }
        private void UpdateProgress()
        {
            float p;
            lock (this.syncLock)
            {
                // This case is checked first, so with nothing queued at all (0 of 0) progress
                // reads 0.
                if (this.remainingJobs >= this.allJobs)
                {
                    p = 0f;
                }
                else if (this.remainingJobs == 0)
                {
                    p = 100f;
                }
                else
                {
                    // Example: a total of 10 with 4 remaining gives 100 - 40 = 60 percent.
                    p = 100f - (100f * this.remainingJobs / this.allJobs);
                }
            }
            // Raised outside the lock, so listeners never run while it is held.
            this.OnProgressChanged(p);
        }

        #region REGISTRAR
        private void registrar_JobEnqueued(object sender, EventArgs<TileRegistrationJob> e)
        {
            if (e.Data.TileLayer.Guid == this.tileLayerGuid)
            {
                UpdateNumJobs();
                // The total is raised outside syncLock, which is why the increment is atomic.
                Interlocked.Increment(ref this.allJobs);
                UpdateProgress();
            }
        }
        private void registrar_JobDequeued(object sender, EventArgs<TileRegistrationJob> e)
        {
            if (e.Data.TileLayer.Guid == this.tileLayerGuid)
            {
                UpdateNumJobs();
                UpdateProgress();
                // Row and column are shown one-based, so TileKey row 0, column 2 reads "Tile [1,3]
                // registered".
                ProgressActivityChanged?.Invoke(this, $"Tile [{e.Data.TileKey.Row + 1},{e.Data.TileKey.Column + 1}] registered");
            }
        }
        #endregion

        #region OPTIMIZER
        private void optomizer_JobEnqueued(object sender, EventArgs<OptomizeJob> e)
        {
            if (e.Data.TileLayer.Guid == this.tileLayerGuid)
            {
                this.UpdateNumJobs();
                Interlocked.Increment(ref this.allJobs);
                this.UpdateProgress();
            }
        }
        /// <summary>
        /// Finished optimizations recount and republish progress but raise no activity message.
        /// </summary>
        private void optomizer_JobDequeued(object sender, EventArgs<OptomizeJob> e)
        {
            if (e.Data.TileLayer.Guid == this.tileLayerGuid)
            {
                this.UpdateNumJobs();
                this.UpdateProgress();
            }
        }
        #endregion
        /// <summary>
        /// Waits for either finishEvent or cancelEvent
        /// </summary>
        protected override void RunInternal()
        {
            // Blocks with no timeout until either event is set.
            WaitHandle.WaitAny(new WaitHandle[] { this.cancelEvent, this.finishEvent });
        }
    }
}
