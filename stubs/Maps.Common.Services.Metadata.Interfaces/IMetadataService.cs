// Stand-in for the host application's metadata service contract (Maps.Common.Services.Metadata.Interfaces).
using System;

namespace Maps.Common.Services.Metadata.Interfaces
{
    /// <summary>
    /// Copies metadata between layers and image files through its providers.
    /// </summary>
    public interface IMetadataService
    {
        /// <summary>
        /// Adds a provider.
        /// </summary>
        void AddProvider(ILayerMetadataProvider provider);

        /// <summary>
        /// Copies the source layer's metadata to the target layer.
        /// </summary>
        void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int sourcePlane, int sourceChannel);

        /// <summary>
        /// Copies an image file's metadata to another image file, with the given size, pixel size, stage position and extra XML.
        /// </summary>
        void CopyImageMetadataWithParameters(string sourceFile, string targetFile, System.Drawing.Size imageSize, System.Windows.Point pixelSize, System.Windows.Point stagePosition, string metadataXml);
    }
}
