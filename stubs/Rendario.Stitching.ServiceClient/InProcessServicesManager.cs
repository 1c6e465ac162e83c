// Stand-in for the host's services manager, starting services in process (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using Rendario.Applications.Perseus.DispatcherInterfaces;

    /// <summary>
    /// Starts stitching services inside the current process.
    /// </summary>
    public class InProcessServicesManager : IMapsServicesManager
    {
        /// <summary>
        /// The command-line arguments of the last service started.
        /// </summary>
        public string LastArguments { get; private set; }

        /// <summary>
        /// The last service started, or null.
        /// </summary>
        public InProcessStitchingService LastService { get; private set; }

        /// <summary>
        /// The image that a service of this manager last stitched successfully, or null.
        /// </summary>
        public StitchedImage LastStitchedImage { get; internal set; }

        /// <summary>
        /// Starts an in-process stitching service with the given arguments.
        /// </summary>
        public IStitchingServiceConnection CreateRendarioService(RendarioService service, string cmdArguments)
        {
            this.LastArguments = cmdArguments;
            this.LastService = new InProcessStitchingService(this, cmdArguments);
            return this.LastService;
        }
    }
}
