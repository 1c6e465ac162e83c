// Stand-in for the host's services manager contract (Rendario.Applications.Perseus.DispatcherInterfaces).
namespace Rendario.Applications.Perseus.DispatcherInterfaces
{
    using Rendario.Stitching.ServiceClient;

    /// <summary>
    /// Starts services and hands out connections to them.
    /// </summary>
    public interface IMapsServicesManager
    {
        /// <summary>
        /// Starts the given service with the given command-line arguments and returns a connection to it.
        /// </summary>
        IStitchingServiceConnection CreateRendarioService(RendarioService service, string cmdArguments);
    }
}
