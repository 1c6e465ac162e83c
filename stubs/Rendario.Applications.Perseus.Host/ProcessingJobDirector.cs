// Stand-in for the host application's processing job director (Rendario.Applications.Perseus.Host).
using System;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Runs queued jobs one at a time, in order, on a worker thread.
    /// </summary>
    public class ProcessingJobDirector : IProcessingJobDirector
    {
        private readonly object sync = new object();
        private Task lastJob = Task.CompletedTask;
        private volatile IJob runningJob;

        /// <summary>
        /// Queues a job to run after those already queued.
        /// </summary>
        public void QueueJob(IJob job)
        {
            lock (this.sync)
            {
                this.lastJob = this.lastJob.ContinueWith(previous => this.Run(job), CancellationToken.None, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// True when the running job is a TJob that works on the layer.
        /// </summary>
        public bool IsLayerInRunningJob<TJob>(Guid layerGuid) where TJob : IJob
        {
            return this.runningJob is TJob job && job.Contains(layerGuid);
        }

        /// <summary>
        /// Blocks until every job queued so far has run.
        /// </summary>
        public void WaitUntilIdle()
        {
            Task last;
            lock (this.sync)
            {
                last = this.lastJob;
            }

            last.Wait();
        }

        private void Run(IJob job)
        {
            this.runningJob = job;
            try
            {
                job.Execute();
            }
            catch (Exception exception)
            {
                // Like the host, a failed job is reported and the next one runs.
                Console.WriteLine($"Job {job.GetType().Name} failed: {exception.Message}");
            }
            finally
            {
                this.runningJob = null;
            }
        }
    }
}
