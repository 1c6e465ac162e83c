// Stand-in for the host's background process base (Maps.Common.Various).
using System;
using System.Threading;

namespace Maps.Common.Various
{
    /// <summary>
    /// A process that runs on its own thread: OnStarted, RunInternal, then OnFinished.
    /// </summary>
    public abstract class BackgroundProcess
    {
        private readonly ManualResetEvent ended = new ManualResetEvent(false);

        /// <summary>
        /// Raised with the progress in percent (0-100).
        /// </summary>
        public event EventHandler<double> ProgressChanged;

        /// <summary>
        /// Starts the process on a new background thread.
        /// </summary>
        public void Start()
        {
            var thread = new Thread(this.Run)
            {
                IsBackground = true,
                Name = this.GetType().Name,
            };
            thread.Start();
        }

        /// <summary>
        /// Asks the process to cancel.
        /// </summary>
        public void Cancel()
        {
            this.OnCancel();
        }

        /// <summary>
        /// Blocks until the process has finished.
        /// </summary>
        public void Wait()
        {
            this.ended.WaitOne();
        }

        /// <summary>
        /// Called on the process thread before <see cref="RunInternal"/>.
        /// </summary>
        protected virtual void OnStarted()
        {
        }

        /// <summary>
        /// Called on the process thread after <see cref="RunInternal"/> has returned.
        /// </summary>
        protected virtual void OnFinished()
        {
        }

        /// <summary>
        /// Called when the process is asked to cancel.
        /// </summary>
        protected virtual void OnCancel()
        {
        }

        /// <summary>
        /// The work of the process; it ends when this returns.
        /// </summary>
        protected abstract void RunInternal();

        /// <summary>
        /// Raises <see cref="ProgressChanged"/>.
        /// </summary>
        protected void OnProgressChanged(double progress)
        {
            this.ProgressChanged?.Invoke(this, progress);
        }

        private void Run()
        {
            this.OnStarted();
            this.RunInternal();
            this.OnFinished();
            this.ended.Set();
        }
    }
}
