// Stand-in for a connection to a started stitching service (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using System.ServiceModel;

    /// <summary>
    /// A connection to a started stitching service, as a services manager returns it.
    /// </summary>
    public interface IStitchingServiceConnection
    {
        /// <summary>
        /// The command-line arguments the service was started with.
        /// </summary>
        string Arguments { get; }

        /// <summary>
        /// The communication channel to the service.
        /// </summary>
        ICommunicationObject Channel { get; }

        /// <summary>
        /// The calls that can be sent to the service.
        /// </summary>
        IStitchingService Outbound { get; }

        /// <summary>
        /// Sets the callback that receives the service's reports.
        /// </summary>
        void Connect(IStitchingServiceCallback callback);
    }
}
