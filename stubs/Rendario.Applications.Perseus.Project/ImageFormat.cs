// Stand-in for the host application's export image formats (Rendario.Applications.Perseus.Project).
namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// The formats a stitched image can be written in.
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>GIF image.</summary>
        Gif,

        /// <summary>TIFF image, one file per channel.</summary>
        Tiff,

        /// <summary>JPEG image.</summary>
        Jpeg,

        /// <summary>Raw image data.</summary>
        Raw,

        /// <summary>Image pyramid in the project.</summary>
        Pyramid
    }
}
