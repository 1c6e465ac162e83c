// Stand-in for the host application's histogram service contract (Rendario.Applications.Perseus.Interfaces).
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Keeps one intensity histogram per channel.
    /// </summary>
    public interface IHistogramService
    {
        /// <summary>
        /// Returns the channel's histogram, creating it when missing.
        /// </summary>
        ChannelHistogram GetOrCreateHistogram(Guid channelGuid);

        /// <summary>
        /// Removes the histograms of the layer's channels.
        /// </summary>
        void UnregisterHistogram(ILayer layer);
    }

    /// <summary>
    /// The intensity range of one channel.
    /// </summary>
    public class ChannelHistogram
    {
        /// <summary>
        /// The highest intensity the camera can give (255 for 8 bits).
        /// </summary>
        public int MaxPixelIntensity { get; set; } = 255;

        /// <summary>
        /// The highest intensity found.
        /// </summary>
        public int PixelMax { get; set; } = 255;

        /// <summary>
        /// The lowest intensity found.
        /// </summary>
        public int PixelMin { get; set; }
    }
}
