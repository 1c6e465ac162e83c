// Stand-in for the communication channel to the stitching service (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using System;
    using System.ServiceModel;
    using System.Threading.Tasks;

    /// <summary>
    /// The channel to an in-process service: created open, it stays open until it is closed or aborted.
    /// </summary>
    public sealed class InProcessChannel : ICommunicationObject
    {
        private readonly object sync = new();

        /// <summary>
        /// Raised after the channel has closed.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Raised when the channel starts closing.
        /// </summary>
        public event EventHandler Closing;

        /// <summary>
        /// Never raised: an in-process channel does not fault.
        /// </summary>
        public event EventHandler Faulted
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Never raised: the channel is created open.
        /// </summary>
        public event EventHandler Opened
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Never raised: the channel is created open.
        /// </summary>
        public event EventHandler Opening
        {
            add { }
            remove { }
        }

        /// <summary>
        /// The state of the channel: Opened, then Closing and Closed.
        /// </summary>
        public CommunicationState State { get; private set; } = CommunicationState.Opened;

        /// <summary>
        /// Closes the channel at once.
        /// </summary>
        public void Abort()
        {
            this.Close();
        }

        /// <summary>
        /// Closes the channel, raising Closing and Closed; does nothing when it is not open.
        /// </summary>
        public void Close()
        {
            lock (this.sync)
            {
                if (this.State != CommunicationState.Opened)
                {
                    return;
                }

                this.State = CommunicationState.Closing;
            }

            this.Closing?.Invoke(this, EventArgs.Empty);
            this.State = CommunicationState.Closed;
            this.Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the channel; it closes at once, so the timeout is not needed.
        /// </summary>
        public void Close(TimeSpan timeout)
        {
            this.Close();
        }

        /// <summary>
        /// Closes the channel and returns a completed operation.
        /// </summary>
        public IAsyncResult BeginClose(AsyncCallback callback, object state)
        {
            this.Close();
            return Completed(callback, state);
        }

        /// <summary>
        /// Closes the channel and returns a completed operation.
        /// </summary>
        public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return this.BeginClose(callback, state);
        }

        /// <summary>
        /// Ends a close started with BeginClose; it has already completed.
        /// </summary>
        public void EndClose(IAsyncResult result)
        {
        }

        /// <summary>
        /// Throws: the channel is created open and cannot be opened again.
        /// </summary>
        public void Open()
        {
            throw new InvalidOperationException("The channel cannot be opened in state " + this.State + ".");
        }

        /// <summary>
        /// Throws: the channel is created open and cannot be opened again.
        /// </summary>
        public void Open(TimeSpan timeout)
        {
            this.Open();
        }

        /// <summary>
        /// Throws: the channel is created open and cannot be opened again.
        /// </summary>
        public IAsyncResult BeginOpen(AsyncCallback callback, object state)
        {
            this.Open();
            return null;
        }

        /// <summary>
        /// Throws: the channel is created open and cannot be opened again.
        /// </summary>
        public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            this.Open();
            return null;
        }

        /// <summary>
        /// Ends an open; no open can have been started.
        /// </summary>
        public void EndOpen(IAsyncResult result)
        {
        }

        private static IAsyncResult Completed(AsyncCallback callback, object state)
        {
            var completion = new TaskCompletionSource(state);
            completion.SetResult();
            callback?.Invoke(completion.Task);
            return completion.Task;
        }
    }
}
