// Stand-in for the host application's stitching settings contract (Rendario.Applications.Perseus.Interfaces).
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// The user's stitching settings.
    /// </summary>
    public interface IStitchingSettings
    {
        /// <summary>
        /// True when a stitched image is aligned to the stage automatically.
        /// </summary>
        bool Autoalign { get; }

        /// <summary>
        /// The registration profile used by default.
        /// </summary>
        StitchingProfile StitchingPreset { get; }
    }
}
