// Stand-in for the WPF pixel format (System.Windows.Media).
namespace System.Windows.Media
{
    /// <summary>
    /// A pixel format, described by its bits per pixel.
    /// </summary>
    public struct PixelFormat
    {
        /// <summary>
        /// Creates a format of the given bits per pixel.
        /// </summary>
        public PixelFormat(int bitsPerPixel)
        {
            this.BitsPerPixel = bitsPerPixel;
        }

        /// <summary>
        /// Bits per pixel.
        /// </summary>
        public int BitsPerPixel { get; }
    }
}
