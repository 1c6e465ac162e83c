// Stand-in for the stitching service's stitch request options (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using Rendario.Stitching.Types;

    /// <summary>
    /// The options of one stitch request.
    /// </summary>
    public class StitchingOptions
    {
        /// <summary>
        /// Whether the tile positions were corrected by hand.
        /// </summary>
        public bool AfterManualIntervention { get; set; }

        /// <summary>
        /// Whether overlapping tiles are blended.
        /// </summary>
        public bool EnableBlending { get; set; }

        /// <summary>
        /// Whether the result is cropped to the area every outer row and column covers.
        /// </summary>
        public bool EnableCropping { get; set; }

        /// <summary>
        /// Whether a scale bar is drawn.
        /// </summary>
        public bool EnableScaleBar { get; set; }

        /// <summary>
        /// Whether the tiles' brightness is normalized.
        /// </summary>
        public bool NormalizeBrightness { get; set; }

        /// <summary>
        /// Whether the channels are flattened into one image.
        /// </summary>
        public bool Flattened { get; set; }

        /// <summary>
        /// Whether histograms are calculated for the result.
        /// </summary>
        public bool CalculateHistograms { get; set; }

        /// <summary>
        /// The physical width of the result in meters.
        /// </summary>
        public double PhysicalWidth { get; set; }

        /// <summary>
        /// The physical height of the result in meters.
        /// </summary>
        public double PhysicalHeight { get; set; }

        /// <summary>
        /// The physical width of one pixel in meters.
        /// </summary>
        public double PixelWidth { get; set; }

        /// <summary>
        /// The physical height of one pixel in meters.
        /// </summary>
        public double PixelHeight { get; set; }

        /// <summary>
        /// The requested width of the result in pixels.
        /// </summary>
        public int ImagePixelWidth { get; set; }

        /// <summary>
        /// The channels to stitch, each with its target file.
        /// </summary>
        public StitchingChannel[] Channels { get; set; }

        /// <summary>
        /// The number of channels the layer really has.
        /// </summary>
        public int RealNumChannels { get; set; }

        /// <summary>
        /// The requested size of the result, or null for the natural size.
        /// </summary>
        public Size CustomSize { get; set; }
    }
}
