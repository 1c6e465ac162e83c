// Stand-in for the host application's metadata service (Rendario.Applications.Perseus.Host).
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.Services.Metadata.Interfaces;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Keeps the metadata providers and asks them to copy layer metadata; records image metadata copies.
    /// </summary>
    public class MetadataService : IMetadataService
    {
        private readonly List<ILayerMetadataProvider> providers = new List<ILayerMetadataProvider>();
        private readonly List<ImageMetadataCopy> imageCopies = new List<ImageMetadataCopy>();

        /// <summary>
        /// A snapshot of the providers, in the order they were added.
        /// </summary>
        public IReadOnlyList<ILayerMetadataProvider> Providers
        {
            get
            {
                lock (this.providers)
                {
                    return this.providers.ToArray();
                }
            }
        }

        /// <summary>
        /// A snapshot of the image metadata copies asked for, in order.
        /// </summary>
        public IReadOnlyList<ImageMetadataCopy> ImageCopies
        {
            get
            {
                lock (this.imageCopies)
                {
                    return this.imageCopies.ToArray();
                }
            }
        }

        /// <summary>
        /// Adds a provider.
        /// </summary>
        public void AddProvider(ILayerMetadataProvider provider)
        {
            lock (this.providers)
            {
                this.providers.Add(provider);
            }
        }

        /// <summary>
        /// Asks every provider that holds metadata for the source layer to copy it to the target layer.
        /// </summary>
        public void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int sourcePlane, int sourceChannel)
        {
            foreach (ILayerMetadataProvider provider in this.Providers.Where(provider => provider.CheckMetadata(sourceLayerGuid)))
            {
                provider.StoreAllLayerMetadata(sourceLayerGuid, targetLayerGuid, sourcePlane, sourceChannel);
            }
        }

        /// <summary>
        /// Records the copy.
        /// </summary>
        public void CopyImageMetadataWithParameters(string sourceFile, string targetFile, System.Drawing.Size imageSize, System.Windows.Point pixelSize, System.Windows.Point stagePosition, string metadataXml)
        {
            lock (this.imageCopies)
            {
                this.imageCopies.Add(new ImageMetadataCopy(sourceFile, targetFile, imageSize, pixelSize, stagePosition, metadataXml));
            }
        }
    }

    /// <summary>
    /// One image metadata copy asked of the metadata service.
    /// </summary>
    /// <param name="SourceFile">The image the metadata comes from.</param>
    /// <param name="TargetFile">The image the metadata goes to.</param>
    /// <param name="ImageSize">The target image's size in pixels.</param>
    /// <param name="PixelSize">The physical width and height of one pixel.</param>
    /// <param name="StagePosition">The stage position of the image.</param>
    /// <param name="MetadataXml">Extra metadata as XML.</param>
    public record ImageMetadataCopy(string SourceFile, string TargetFile, System.Drawing.Size ImageSize, System.Windows.Point PixelSize, System.Windows.Point StagePosition, string MetadataXml);
}
