using System;

namespace Rendario.Applications.Perseus.StitchManager.Metadata
{


    /// <summary>
    /// Exception for when starting a new stitch/stack layer experiment, or loading an existing stitching project.
    /// Can be recovered by prompting the user again to update the parameters.
    /// </summary>
    public class StitchingMetadataException : Exception
    {
        public StitchingMetadataException(string message, Exception exception)
            : base(message, exception)
        { }
    }
}
