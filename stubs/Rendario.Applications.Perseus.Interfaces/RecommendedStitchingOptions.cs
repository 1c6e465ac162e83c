// Stand-in for the host application's stitching recommendation (Rendario.Applications.Perseus.Interfaces).
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// The stitching methods recommended for a layer.
    /// </summary>
    [Flags]
    public enum RecommendedStitchingOptions
    {
        /// <summary>Nothing recommended.</summary>
        NoRecommendation = 0,

        /// <summary>Stitch by placing tiles on their grid.</summary>
        TileRasterization = 1,

        /// <summary>Stitch by the registered positions.</summary>
        Registration = 2,
    }
}
