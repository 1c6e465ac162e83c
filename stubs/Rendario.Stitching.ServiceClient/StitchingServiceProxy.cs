// Stand-in for the client-side proxy of the stitching service (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Wraps a connection to the stitching service and turns the service's reports into events.
    /// </summary>
    public class StitchingServiceProxy : IStitchingServiceProxy, IStitchingServiceCallback
    {
        private readonly IStitchingServiceConnection connection;

        /// <summary>
        /// Creates a proxy over the connection and receives its reports from now on.
        /// </summary>
        public StitchingServiceProxy(IStitchingServiceConnection connection)
        {
            this.connection = connection;
            this.connection.Connect(this);
        }

        /// <inheritdoc />
        public event EventHandler<RegistrationCompletedEventArgs> RegistrationCompleted;

        /// <inheritdoc />
        public event EventHandler<StitchingCompletedEventArgs> StitchingCompleted;

        /// <inheritdoc />
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        /// <inheritdoc />
        public event EventHandler<StateChangedEventArgs> StateChanged;

        /// <inheritdoc />
        public ICommunicationObject Channel
        {
            get { return this.connection.Channel; }
        }

        /// <inheritdoc />
        public IStitchingService Outbound
        {
            get { return this.connection.Outbound; }
        }

        /// <inheritdoc />
        void IStitchingServiceCallback.OnRegistrationCompleted(ImageRegistrationResults results)
        {
            this.RegistrationCompleted?.Invoke(this, new RegistrationCompletedEventArgs(results));
        }

        /// <inheritdoc />
        void IStitchingServiceCallback.OnStitchingCompleted(ImageStitchingResults results)
        {
            this.StitchingCompleted?.Invoke(this, new StitchingCompletedEventArgs(results));
        }

        /// <inheritdoc />
        void IStitchingServiceCallback.OnProgressChanged(double progressPercentage, string statusMessage)
        {
            this.ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(progressPercentage, statusMessage));
        }

        /// <inheritdoc />
        void IStitchingServiceCallback.OnStateChanged(StitchManagerState state, string lastException, string statusMessage)
        {
            this.StateChanged?.Invoke(this, new StateChangedEventArgs(state, lastException, statusMessage));
        }

        /// <summary>
        /// Carries the result of a registration.
        /// </summary>
        public class RegistrationCompletedEventArgs : EventArgs
        {
            /// <summary>
            /// Creates the event data.
            /// </summary>
            public RegistrationCompletedEventArgs(ImageRegistrationResults results)
            {
                this.Results = results;
            }

            /// <summary>
            /// The result of the registration.
            /// </summary>
            public ImageRegistrationResults Results { get; }
        }

        /// <summary>
        /// Carries the result of a stitch.
        /// </summary>
        public class StitchingCompletedEventArgs : EventArgs
        {
            /// <summary>
            /// Creates the event data.
            /// </summary>
            public StitchingCompletedEventArgs(ImageStitchingResults results)
            {
                this.Results = results;
            }

            /// <summary>
            /// The result of the stitch.
            /// </summary>
            public ImageStitchingResults Results { get; }
        }

        /// <summary>
        /// Carries the progress of the running operation.
        /// </summary>
        public class ProgressChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Creates the event data.
            /// </summary>
            public ProgressChangedEventArgs(double progressPercentage, string statusMessage)
            {
                this.ProgressPercentage = progressPercentage;
                this.StatusMessage = statusMessage;
            }

            /// <summary>
            /// The progress from 0 to 100.
            /// </summary>
            public double ProgressPercentage { get; }

            /// <summary>
            /// What the service is doing.
            /// </summary>
            public string StatusMessage { get; }
        }

        /// <summary>
        /// Carries the stage the service has entered.
        /// </summary>
        public class StateChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Creates the event data.
            /// </summary>
            public StateChangedEventArgs(StitchManagerState state, string lastException, string statusMessage)
            {
                this.State = state;
                this.LastException = lastException;
                this.StatusMessage = statusMessage;
            }

            /// <summary>
            /// The stage the service has entered.
            /// </summary>
            public StitchManagerState State { get; }

            /// <summary>
            /// The message of the service's last error, or null.
            /// </summary>
            public string LastException { get; }

            /// <summary>
            /// What the service is doing.
            /// </summary>
            public string StatusMessage { get; }
        }
    }
}
