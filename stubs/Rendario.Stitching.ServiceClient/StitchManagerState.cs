// Stand-in for the stitching service's state report (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    /// <summary>
    /// The stages the stitching service reports.
    /// </summary>
    public enum StitchManagerState
    {
        /// <summary>
        /// The service is starting.
        /// </summary>
        Initializing,

        /// <summary>
        /// The service is stitching the tiles.
        /// </summary>
        Stitching,

        /// <summary>
        /// The service is saving the result.
        /// </summary>
        Saving,

        /// <summary>
        /// The service is finishing the stitch.
        /// </summary>
        Finalizing,

        /// <summary>
        /// The service has quit.
        /// </summary>
        Quit,
    }
}
