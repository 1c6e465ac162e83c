// Stand-in for the stitching service's image size data type (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    /// <summary>
    /// A size in pixels, as the stitching service contract names it.
    /// </summary>
    public class Size
    {
        /// <summary>
        /// The width in pixels.
        /// </summary>
        public int width { get; set; }

        /// <summary>
        /// The height in pixels.
        /// </summary>
        public int height { get; set; }
    }
}
