// Stand-in for the host application's image pyramid manager contract (Maps.Common.Pyramid).
using System;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;

namespace Maps.Common.Pyramid
{
    /// <summary>
    /// Manages the image pyramids of the project's layers.
    /// </summary>
    public interface IImagePyramidManager
    {
        /// <summary>
        /// The folder name of the pyramid for a time frame, plane and channel.
        /// </summary>
        string GetPyramidFolderName(int frame, int plane, int channel);

        /// <summary>
        /// Imports the stitched image as the layer's pyramid; null when there is nothing to import.
        /// </summary>
        ImagePyramid ImportPyramid(ImagePyramidLayer layer);

        /// <summary>
        /// Removes the layer's pyramid.
        /// </summary>
        void ClearPyramid(Guid layerGuid, bool deleteFiles);
    }

    /// <summary>
    /// An imported image pyramid.
    /// </summary>
    public class ImagePyramid
    {
        /// <summary>
        /// The physical size of the whole image.
        /// </summary>
        public PyramidSize PhysicalSize { get; set; }
    }

    /// <summary>
    /// A physical width and height.
    /// </summary>
    public class PyramidSize
    {
        /// <summary>
        /// The width.
        /// </summary>
        public Length Width { get; set; }

        /// <summary>
        /// The height.
        /// </summary>
        public Length Height { get; set; }
    }
}
