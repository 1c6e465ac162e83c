// Stand-in for the host application's job director contracts (Maps.Common.PerseusBase).
using System;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Runs jobs.
    /// </summary>
    public interface IJobDirector
    {
        /// <summary>
        /// True when the running job is a TJob that works on the layer.
        /// </summary>
        bool IsLayerInRunningJob<TJob>(Guid layerGuid) where TJob : IJob;
    }

    /// <summary>
    /// Runs processing jobs one after another.
    /// </summary>
    public interface IProcessingJobDirector : IJobDirector
    {
        /// <summary>
        /// Queues a job to run after those already queued.
        /// </summary>
        void QueueJob(IJob job);
    }

    /// <summary>
    /// Runs the acquisition.
    /// </summary>
    public interface IAcquisitionJobDirector : IJobDirector
    {
        /// <summary>
        /// Raised when the current job changes.
        /// </summary>
        event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;

        /// <summary>
        /// Raised when the director's state changes.
        /// </summary>
        event EventHandler StateChanged;

        /// <summary>
        /// The running acquisition job, or null.
        /// </summary>
        IAcquisitionJob CurrentJob { get; }
    }

    /// <summary>
    /// Arguments of a change of the current job.
    /// </summary>
    public class CurrentJobChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments.
        /// </summary>
        public CurrentJobChangedEventArgs(IJob lastJob)
        {
            this.LastJob = lastJob;
        }

        /// <summary>
        /// The job that was current before, or null.
        /// </summary>
        public IJob LastJob { get; }
    }
}
