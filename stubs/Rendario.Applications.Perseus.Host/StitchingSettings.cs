// Stand-in for the host application's stitching settings (Rendario.Applications.Perseus.Host).
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// The user's stitching settings, settable by the host.
    /// </summary>
    public class StitchingSettings : IStitchingSettings
    {
        /// <summary>
        /// True when a stitched image is aligned to the stage automatically.
        /// </summary>
        public bool Autoalign { get; set; }

        /// <summary>
        /// The registration profile used by default.
        /// </summary>
        public StitchingProfile StitchingPreset { get; set; }
    }
}
