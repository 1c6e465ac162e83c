// Stand-in for the host application's layer metadata provider contract (Maps.Common.Services.Metadata.Interfaces).
using System;
using System.Collections.Generic;

namespace Maps.Common.Services.Metadata.Interfaces
{
    /// <summary>
    /// Reads and writes one kind of layer metadata.
    /// </summary>
    public interface ILayerMetadataProvider
    {
        /// <summary>
        /// Returns the layer's metadata of type T, or null.
        /// </summary>
        T GetMetadata<T>(Guid layerGuid) where T : class;

        /// <summary>
        /// Stores metadata of type T for the layer.
        /// </summary>
        void SetMetadata<T>(Guid layerGuid, T metadata) where T : class;

        /// <summary>
        /// Copies all of the source layer's metadata to the target layer.
        /// </summary>
        void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int? sourcePlane = null, int? sourceChannel = null);

        /// <summary>
        /// Returns the layer's metadata as name-value pairs, or null.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid);

        /// <summary>
        /// True when the provider handles metadata of the given type.
        /// </summary>
        bool CanServe(Type metadataType);

        /// <summary>
        /// True when the provider holds metadata for the layer.
        /// </summary>
        bool CheckMetadata(Guid layerGuid);
    }
}
