/*
 * Maps a project image format to the stitcher's output file format, as an extension method on
 * ImageFormat.
 */
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.StitchManager
{
    static class ExtensionMethods
    {
        public static StitchedFileFormat ToStitchedFileFormat(this ImageFormat imageFormat)
        {
            switch (imageFormat)
            {
                case ImageFormat.Gif: return StitchedFileFormat.GIF;
                case ImageFormat.Tiff: return StitchedFileFormat.Tiff8;
                // Jpeg and any unlisted or out-of-range value fall through to JPEG.
                case ImageFormat.Jpeg:
                default: return StitchedFileFormat.JPEG;
            }
        }
    }

}
