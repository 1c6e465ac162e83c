// Stand-in for the host application's histogram service (Rendario.Applications.Perseus.Host).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Keeps one histogram per channel; a new one is 8-bit.
    /// </summary>
    public class HistogramService : IHistogramService
    {
        private readonly ConcurrentDictionary<Guid, ChannelHistogram> histograms = new ConcurrentDictionary<Guid, ChannelHistogram>();

        /// <summary>
        /// Returns the channel's histogram, creating an 8-bit one when missing.
        /// </summary>
        public ChannelHistogram GetOrCreateHistogram(Guid channelGuid)
        {
            return this.histograms.GetOrAdd(channelGuid, guid => new ChannelHistogram());
        }

        /// <summary>
        /// Removes the histograms of the layer's channels.
        /// </summary>
        public void UnregisterHistogram(ILayer layer)
        {
            IEnumerable<ChannelDefinition> channels = (layer as ImagePyramidLayer)?.ChannelDefinitions
                ?? (layer as TileLayer)?.ChannelDefinitions
                ?? Enumerable.Empty<ChannelDefinition>();

            foreach (ChannelDefinition channel in channels)
            {
                this.histograms.TryRemove(channel.Guid, out _);
            }
        }
    }
}
