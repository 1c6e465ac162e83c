// Stand-in for the record of what the in-process stitching service last wrote (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using System.Collections.Generic;

    /// <summary>
    /// An image the in-process stitching service has written, so that the host can import it.
    /// </summary>
    public class StitchedImage
    {
        /// <summary>
        /// Creates the record.
        /// </summary>
        public StitchedImage(double physicalWidth, double physicalHeight, int channelCount, IList<string> targetFilenames)
        {
            this.PhysicalWidth = physicalWidth;
            this.PhysicalHeight = physicalHeight;
            this.ChannelCount = channelCount;
            this.TargetFilenames = targetFilenames;
        }

        /// <summary>
        /// The physical width in meters.
        /// </summary>
        public double PhysicalWidth { get; }

        /// <summary>
        /// The physical height in meters.
        /// </summary>
        public double PhysicalHeight { get; }

        /// <summary>
        /// The number of channels.
        /// </summary>
        public int ChannelCount { get; }

        /// <summary>
        /// The files written, one per distinct target file name.
        /// </summary>
        public IList<string> TargetFilenames { get; }
    }
}
