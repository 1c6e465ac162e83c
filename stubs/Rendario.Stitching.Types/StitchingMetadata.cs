// Stand-in for the stitching library's stitched-image metadata (Rendario.Stitching.Types).
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// Metadata kept with a stitched image.
    /// </summary>
    [DataContract]
    public class StitchingMetadata
    {
        /// <summary>
        /// Creates metadata with no entries.
        /// </summary>
        public StitchingMetadata()
        {
            this.InitialMetadata = new Dictionary<string, string>();
        }

        /// <summary>
        /// The metadata of the source tiles, as key/value pairs.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> InitialMetadata { get; set; }

        /// <summary>
        /// True when there is metadata worth storing.
        /// </summary>
        public bool CanPersist()
        {
            return this.InitialMetadata != null && this.InitialMetadata.Count > 0;
        }
    }
}
