// Stand-in for the stitching library's enumerations (Rendario.Stitching.Types).
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// The kind of image data a registration is tuned for.
    /// </summary>
    public enum StitchingProfile
    {
        /// <summary>Tiles are not registered.</summary>
        NoRegistration,

        /// <summary>Fluorescence images.</summary>
        Fluorescence,

        /// <summary>Phase contrast images.</summary>
        Phase,

        /// <summary>Brightfield images.</summary>
        Brightfield,
    }

    /// <summary>
    /// The file format of a stitched image.
    /// </summary>
    public enum StitchedFileFormat
    {
        /// <summary>GIF.</summary>
        GIF,

        /// <summary>8-bit TIFF.</summary>
        Tiff8,

        /// <summary>JPEG.</summary>
        JPEG,
    }

    /// <summary>
    /// The side of a tile on which a neighbour lies. Up and Down are other names for Top and Bottom.
    /// </summary>
    [DataContract]
    public enum AdjacentPosition
    {
        /// <summary>The tile in the previous column.</summary>
        [EnumMember]
        Left,

        /// <summary>The tile in the next column.</summary>
        [EnumMember]
        Right,

        /// <summary>The tile in the previous row.</summary>
        [EnumMember]
        Top,

        /// <summary>The tile in the next row.</summary>
        [EnumMember]
        Bottom,

        /// <summary>Same as <see cref="Top"/>.</summary>
        Up = Top,

        /// <summary>Same as <see cref="Bottom"/>.</summary>
        Down = Bottom,
    }
}
