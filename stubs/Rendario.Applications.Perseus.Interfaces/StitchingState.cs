// Stand-in for the host application's stitching state (Rendario.Applications.Perseus.Interfaces).
namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// The state of the stitch manager.
    /// </summary>
    public enum StitchingState
    {
        /// <summary>Idle.</summary>
        Ready,

        /// <summary>Preparing a stitch.</summary>
        Initializing,

        /// <summary>Stitching.</summary>
        Stitching,

        /// <summary>Writing the output.</summary>
        Exporting,

        /// <summary>Finishing the output.</summary>
        Finalizing,

        /// <summary>The stitch failed.</summary>
        Error,
    }
}
