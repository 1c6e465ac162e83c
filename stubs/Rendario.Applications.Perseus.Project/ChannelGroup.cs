// Stand-in for the host application's channel group (Rendario.Applications.Perseus.Project).
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A named group of channels of a layer.
    /// </summary>
    public class ChannelGroup
    {
        /// <summary>
        /// Creates a visible group with a new id.
        /// </summary>
        public ChannelGroup()
        {
            this.Guid = Guid.NewGuid();
            this.IsVisible = true;
            this.MetaData = new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets the group's unique id.
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// Gets or sets whether the group's channels are shown.
        /// </summary>
        public bool IsVisible { get; set; }

        /// <summary>
        /// Gets or sets the name shown to the user.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets the group's metadata.
        /// </summary>
        public Dictionary<string, string> MetaData { get; }

        /// <summary>
        /// Returns a copy of the group with a new id and its own metadata.
        /// </summary>
        public ChannelGroup Copy()
        {
            var copy = new ChannelGroup
            {
                IsVisible = this.IsVisible,
                DisplayName = this.DisplayName
            };

            foreach (KeyValuePair<string, string> entry in this.MetaData)
            {
                copy.MetaData[entry.Key] = entry.Value;
            }

            return copy;
        }
    }
}
