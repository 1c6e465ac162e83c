// Stand-in for the stitching service's registration request options (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    /// <summary>
    /// The kind of image data that the border overlap aligner works on.
    /// </summary>
    public enum BorderOverlapAlignerTypeOfImageDataType
    {
        /// <summary>
        /// Fluorescence images.
        /// </summary>
        Fluorescence,

        /// <summary>
        /// Phase contrast images.
        /// </summary>
        Phase,

        /// <summary>
        /// Brightfield images.
        /// </summary>
        Brightfield,
    }

    /// <summary>
    /// The options of one registration request.
    /// </summary>
    public class RegistrationOptions
    {
        /// <summary>
        /// The kind of image data to register.
        /// </summary>
        public BorderOverlapAlignerTypeOfImageDataType TypeOfImageData { get; set; }
    }
}
