/*
 * Stores stitching metadata for image layers as one serialized file per layer, in a folder
 * supplied by the configuration provider. Layer guids are resolved through the layers manager.
 * Anything that is not an image layer yields null or false, or only a log message on writes. Reads
 * and writes share one lock, so within a single provider instance a read never overlaps a write.
 * Copying metadata between layers is a read followed by a write through the same public methods.
 */
using System;
using System.IO;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.StitchManager.Properties;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.StitchManager.Metadata
{
    public class StitchingMetadataProvider : ILayerMetadataProvider
    {
        private readonly IConfigurationProvider configurationProvider;
        private readonly ILayersManagerService layersManagerService;
        /// <summary>
        /// Every layer uses this same name inside its own folder, so the folder alone tells layers
        /// apart.
        /// </summary>
        private readonly string metadataFileName = "stitchedMetadata.data";
        /// <summary>
        /// The lock belongs to each instance, so two providers that point at the same folder are
        /// not serialized against each other.
        /// </summary>
        private readonly object diskAccessLock = new object();

        public StitchingMetadataProvider(IConfigurationProvider configurationProvider, ILayersManagerService layersManagerService)
        {
            this.configurationProvider = configurationProvider;
            this.layersManagerService = layersManagerService;
        }

        public T GetMetadata<T>(Guid layerGuid) where T : class
        {
            // Any result that is not an IImageLayer, including null, falls through to default(T),
            // which is null because T is a class.
            var imageLayer = layersManagerService.FindLayer(layerGuid) as IImageLayer;
            if (imageLayer != null)
            {
                lock (diskAccessLock)
                {
                    var metadataFilePath = GetMetadataFilePath(imageLayer);
                    // This check comes before opening because GetMetadataStream uses OpenOrCreate,
                    // and opening without it would leave an empty file behind.
                    if (File.Exists(metadataFilePath))
                    {
                        using (var stream = GetMetadataStream(metadataFilePath))
                        {
                            // Returning inside the using and the lock still disposes the stream
                            // and releases the lock.
                            return Deserialize<T>(stream);
                        }
                    }
                }
            }

            return default(T);
        }

        public void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int? sourcePlane = null, int? sourceChannel = null)
        {
            // Copying happens only when the source has stored metadata, so a missing source file
            // leaves the target untouched.
            var metadata = GetMetadata<StitchingMetadata>(sourceLayerGuid);
            if (metadata != null)
                SetMetadata(targetLayerGuid, metadata);
        }

        public void SetMetadata<T>(Guid layerGuid, T metadata) where T : class
        {
            var imageLayer = layersManagerService.FindLayer(layerGuid) as IImageLayer;
            if (imageLayer != null)
            {
                // Only StitchingMetadata instances whose CanPersist returns true are written. Any
                // other T, a null value or false all fall through to the log line below.
                if ((metadata as StitchingMetadata)?.CanPersist() ?? false)
                {
                    lock (diskAccessLock)
                    {
                        var metadataFilePath = GetMetadataFilePath(imageLayer);
                        using (var stream = GetMetadataStream(metadataFilePath))
                        {
                            // OpenOrCreate keeps the existing bytes, so truncating first stops a
                            // shorter new payload from leaving the tail of the previous one.
                            stream.SetLength(0);
                            Serialize(stream, metadata);
                            return;
                        }
                    }
                }
                Log.Info($"Persisting metadata is not possible for tile set {layerGuid} ! metadata without persistence");
                return;
            }
            Log.Info($"Persisting metadata is not possible for tile set {layerGuid} ! wrong tile set type.");
        }

        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid)
        {
            var metadata = GetMetadata<StitchingMetadata>(layerGuid);

            // Null propagation makes this comparison false when the metadata or its collection is
            // missing, so both of those cases and an empty collection return null.
            if (metadata?.InitialMetadata?.Count > 0)
                return metadata.InitialMetadata;

            return null;
        }

        public bool CanServe(Type metadataType)
        {
            return metadataType == typeof(StitchingMetadata);
        }

        public bool CheckMetadata(Guid layerGuid)
        {
            try
            {
                var imageLayer = layersManagerService.FindLayer(layerGuid) as IImageLayer;
                if (imageLayer != null)
                {
                    var file = new FileInfo(GetMetadataFilePath(imageLayer));
                    // A zero-length file counts as absent, which covers a file that was created
                    // but never written.
                    return file.Exists && file.Length > 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure, for example while resolving or creating the folder, is logged and
                // reported as false.
                Log.Error("Exception thrown when trying to read metadata information", ex);
            }

            return false;
        }

        private Stream GetMetadataStream(string metadataFilePath)
        {
            try
            {
                return new FileStream(metadataFilePath, FileMode.OpenOrCreate);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception thrown when trying to create metadata stream", ex);
                // The wrapping exception names only the file name. The full path is left to the
                // inner exception.
                throw new StitchingMetadataException("Unexpected error occurred while defining metadata file: '" + metadataFileName + "' ", ex);
            }
        }

        private string GetMetadataFilePath(IImageLayer imageLayer)
        {
            var metaDataFolder = configurationProvider.GetLayerMetaDataFolder(imageLayer);
            var fullMetadataFilePath = Path.Combine(metaDataFolder, metadataFileName);
            // Every caller that resolves a path, reads and CheckMetadata included, may create the
            // folder as a side effect.
            if (!Directory.Exists(metaDataFolder))
            {
                Directory.CreateDirectory(metaDataFolder);
            }

            return fullMetadataFilePath;
        }

        private T Deserialize<T>(Stream s)
        {
            return DataContractSerializer.DeserializeWithBinaryFallback<T>(s);
        }

        private void Serialize(Stream s, object data, bool humanReadable = false)
        {
            // Callers pass no humanReadable argument, so the default of false is always used.
            DataContractSerializer.Serialize(s, data, humanReadable);
        }
    }
}
