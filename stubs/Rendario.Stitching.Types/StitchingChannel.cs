// Stand-in for the stitching library's channel description for a stitch (Rendario.Stitching.Types).
using System;
using System.Collections.Generic;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// One channel to stitch: its tile images, display parameters and output file.
    /// </summary>
    public class StitchingChannel
    {
        /// <summary>
        /// The image file of each tile for this channel.
        /// </summary>
        public TileSetImageCover TileSetImageCover { get; set; }

        /// <summary>
        /// How the channel is displayed.
        /// </summary>
        public ChannelParameters ChannelParameters { get; set; }

        /// <summary>
        /// The file (or folder) the stitched channel is written to.
        /// </summary>
        public string TargetFilename { get; set; }
    }

    /// <summary>
    /// The image file name of each tile of a tile set for one channel.
    /// </summary>
    public class TileSetImageCover
    {
        private readonly Dictionary<TileKey, string> files = new Dictionary<TileKey, string>();

        /// <summary>
        /// Sets the image file name of the tile.
        /// </summary>
        public void Set(TileKey tile, string fileName)
        {
            this.files[tile] = fileName;
        }
    }

    /// <summary>
    /// Display parameters of a stitched channel. Intensities are fractions of the camera range.
    /// </summary>
    public class ChannelParameters
    {
        /// <summary>The channel's identity.</summary>
        public Guid Guid { get; set; }

        /// <summary>The channel's name.</summary>
        public string Name { get; set; }

        /// <summary>True when the channel is shown.</summary>
        public bool IsVisible { get; set; }

        /// <summary>The drawing order of the channel.</summary>
        public int DisplayOrder { get; set; }

        /// <summary>True when the channel is blended additively.</summary>
        public bool IsAdditive { get; set; }

        /// <summary>True when intensities are inverted.</summary>
        public bool IsInverted { get; set; }

        /// <summary>The opacity of the channel.</summary>
        public double Opacity { get; set; }

        /// <summary>The gamma correction.</summary>
        public double Gamma { get; set; }

        /// <summary>True when zero intensity is drawn transparent.</summary>
        public bool ZeroIsTransparent { get; set; }

        /// <summary>The colour of the channel.</summary>
        public System.Windows.Media.Color Color { get; set; }

        /// <summary>The user's upper display intensity.</summary>
        public double PixelMax { get; set; }

        /// <summary>The user's lower display intensity.</summary>
        public double PixelMin { get; set; }

        /// <summary>The highest intensity found in the images.</summary>
        public double ComputedPixelMax { get; set; }

        /// <summary>The lowest intensity found in the images.</summary>
        public double ComputedPixelMin { get; set; }

        /// <summary>The camera's highest intensity.</summary>
        public double CameraPixelMax { get; set; }

        /// <summary>The camera's highest raw intensity.</summary>
        public double CameraScale { get; set; }

        /// <summary>Metadata of the channel.</summary>
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();

        /// <summary>The colour maps of the channel.</summary>
        public IList<ColorMap> ColorMaps { get; } = new List<ColorMap>();
    }

    /// <summary>
    /// A colour applied to an intensity range of a channel.
    /// </summary>
    public class ColorMap
    {
        /// <summary>The colour.</summary>
        public System.Windows.Media.Color Color { get; set; }

        /// <summary>True when the colour is solid rather than a gradient.</summary>
        public bool IsSolid { get; set; }

        /// <summary>The lower intensity of the range.</summary>
        public double UserMinPixelIntensity { get; set; }

        /// <summary>The upper intensity of the range.</summary>
        public double UserMaxPixelIntensity { get; set; }
    }
}
