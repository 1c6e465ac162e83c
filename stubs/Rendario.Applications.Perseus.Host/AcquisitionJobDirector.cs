// Stand-in for the host application's acquisition job director (Rendario.Applications.Perseus.Host).
using System;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Tracks the acquisition job the host is running.
    /// </summary>
    public class AcquisitionJobDirector : IAcquisitionJobDirector
    {
        /// <summary>
        /// Raised when a job starts or ends, with the job that was current before.
        /// </summary>
        public event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;

        /// <summary>
        /// Raised after each start or end of a job.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// The running acquisition job, or null.
        /// </summary>
        public IAcquisitionJob CurrentJob { get; private set; }

        /// <summary>
        /// True when the running job is a TJob that works on the layer.
        /// </summary>
        public bool IsLayerInRunningJob<TJob>(Guid layerGuid) where TJob : IJob
        {
            return this.CurrentJob is TJob job && job.Contains(layerGuid);
        }

        /// <summary>
        /// Makes the job the running one.
        /// </summary>
        public void StartJob(IAcquisitionJob job)
        {
            this.SetCurrentJob(job);
        }

        /// <summary>
        /// Ends the running job.
        /// </summary>
        public void FinishJob()
        {
            this.SetCurrentJob(null);
        }

        private void SetCurrentJob(IAcquisitionJob job)
        {
            IAcquisitionJob lastJob = this.CurrentJob;
            this.CurrentJob = job;
            this.CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(lastJob));
            this.StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
