// Stand-in for the stitching service's stitch result (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using System.Collections.Generic;

    /// <summary>
    /// The result of one stitch.
    /// </summary>
    public class ImageStitchingResults
    {
        /// <summary>
        /// How the operation ended.
        /// </summary>
        public TileSetWorkerResults OperationResults { get; set; }

        /// <summary>
        /// The files written, one per distinct target file name.
        /// </summary>
        public IEnumerable<string> MultiTargetFilenames { get; set; }

        /// <summary>
        /// The width of the stitched image in pixels.
        /// </summary>
        public int TargetImageWidth { get; set; }

        /// <summary>
        /// The height of the stitched image in pixels.
        /// </summary>
        public int TargetImageHeight { get; set; }

        /// <summary>
        /// Whether the stitch succeeded.
        /// </summary>
        public bool Success
        {
            get { return this.OperationResults.ExecutionResult == TileSetWorkerResults.OperationResult.Success; }
        }
    }
}
