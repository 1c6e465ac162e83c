// Stand-in for the client-side proxy contract of the stitching service (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// The client side of the stitching service: its channel, its calls and its reports as events.
    /// </summary>
    public interface IStitchingServiceProxy
    {
        /// <summary>
        /// The communication channel to the service.
        /// </summary>
        ICommunicationObject Channel { get; }

        /// <summary>
        /// The calls that can be sent to the service.
        /// </summary>
        IStitchingService Outbound { get; }

        /// <summary>
        /// Raised when a registration has ended.
        /// </summary>
        event EventHandler<StitchingServiceProxy.RegistrationCompletedEventArgs> RegistrationCompleted;

        /// <summary>
        /// Raised when a stitch has ended.
        /// </summary>
        event EventHandler<StitchingServiceProxy.StitchingCompletedEventArgs> StitchingCompleted;

        /// <summary>
        /// Raised when the running operation has progressed.
        /// </summary>
        event EventHandler<StitchingServiceProxy.ProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// Raised when the service has entered another stage.
        /// </summary>
        event EventHandler<StitchingServiceProxy.StateChangedEventArgs> StateChanged;
    }
}
