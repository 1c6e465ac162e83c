// Stand-in for the host application's stitch request (Rendario.Applications.Perseus.Interfaces).
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// What to stitch and how.
    /// </summary>
    public class StitchingParameters
    {
        /// <summary>
        /// The layer to stitch.
        /// </summary>
        public TileLayer TileLayer { get; set; }

        /// <summary>
        /// The tiles to stitch, or null for all.
        /// </summary>
        public TileLayerSelection TileLayerSelection { get; set; }

        /// <summary>
        /// The output format.
        /// </summary>
        public ImageFormat ImageFormat { get; set; }

        /// <summary>
        /// The output file (or folder, for a pyramid).
        /// </summary>
        public string TargetFilename { get; set; }

        /// <summary>
        /// The folder of the project.
        /// </summary>
        public string ProjectLocation { get; set; }

        /// <summary>
        /// True to wait for running registration first.
        /// </summary>
        public bool WaitForRegistration { get; set; }

        /// <summary>
        /// True to place tiles at their registered positions.
        /// </summary>
        public bool UseCalculatedPositions { get; set; }

        /// <summary>
        /// True to blend overlapping tiles.
        /// </summary>
        public bool BlendTiles { get; set; }

        /// <summary>
        /// True to crop to the area every tile covers.
        /// </summary>
        public bool CropImage { get; set; }

        /// <summary>
        /// True to draw a scale bar.
        /// </summary>
        public bool EnableScaleBar { get; set; }

        /// <summary>
        /// True to even out the tiles' brightness.
        /// </summary>
        public bool NormalizeBrightness { get; set; }

        /// <summary>
        /// True to add the stitched image to the project as a new layer.
        /// </summary>
        public bool ImportPyramidToProject { get; set; }

        /// <summary>
        /// True to merge the channels into one image.
        /// </summary>
        public bool Flattened { get; set; }

        /// <summary>
        /// The plane to stitch; -1 for all.
        /// </summary>
        public int PlaneIndex { get; set; }

        /// <summary>
        /// The time frame to stitch; -1 for all.
        /// </summary>
        public int TimeFrame { get; set; }

        /// <summary>
        /// The width of the output image in pixels.
        /// </summary>
        public int TargetImagePixelWidth { get; set; }

        /// <summary>
        /// A custom output size, or null.
        /// </summary>
        public System.Drawing.Size? CustomSize { get; set; }
    }
}
