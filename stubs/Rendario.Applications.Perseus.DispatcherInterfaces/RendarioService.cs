// Stand-in for the host's list of launchable out-of-process services (Rendario.Applications.Perseus.DispatcherInterfaces).
namespace Rendario.Applications.Perseus.DispatcherInterfaces
{
    /// <summary>
    /// The services that a services manager can start.
    /// </summary>
    public enum RendarioService
    {
        /// <summary>
        /// The stitching service used for registering and stitching tiles.
        /// </summary>
        PerseusStitchingService,
    }
}
