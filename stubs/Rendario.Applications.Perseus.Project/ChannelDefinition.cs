// Stand-in for the host application's channel definition and its colour maps (Rendario.Applications.Perseus.Project).
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// How one channel of a layer is shown.
    /// </summary>
    public class ChannelDefinition
    {
        /// <summary>
        /// Creates a visible, opaque channel with a new id, linear gamma and an 8-bit display range.
        /// </summary>
        public ChannelDefinition()
        {
            this.Guid = Guid.NewGuid();
            this.IsVisible = true;
            this.Opacity = 1.0;
            this.Gamma = 1.0;
            this.UserMaxPixelIntensity = 255;
            this.ColorMaps = new List<ChannelColorMap>();
            this.Metadata = new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets or sets the channel's unique id.
        /// </summary>
        public Guid Guid { get; set; }

        /// <summary>
        /// Gets or sets the name shown to the user.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the id of the channel group, or Guid.Empty when the channel is in no group.
        /// </summary>
        public Guid GroupGuid { get; set; }

        /// <summary>
        /// Gets or sets whether the channel is shown.
        /// </summary>
        public bool IsVisible { get; set; }

        /// <summary>
        /// Gets or sets the channel's place in the display order.
        /// </summary>
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Gets or sets whether the channel is blended additively.
        /// </summary>
        public bool IsAdditive { get; set; }

        /// <summary>
        /// Gets or sets whether the intensities are inverted.
        /// </summary>
        public bool InvertIntensity { get; set; }

        /// <summary>
        /// Gets or sets the opacity, 0 to 1.
        /// </summary>
        public double Opacity { get; set; }

        /// <summary>
        /// Gets or sets the display gamma.
        /// </summary>
        public double Gamma { get; set; }

        /// <summary>
        /// Gets or sets whether zero intensity is drawn transparent.
        /// </summary>
        public bool ZeroIsTransparent { get; set; }

        /// <summary>
        /// Gets or sets the channel colour; transparent black means unset.
        /// </summary>
        public Color IntensityColor { get; set; }

        /// <summary>
        /// Gets or sets the intensity shown as full brightness.
        /// </summary>
        public int UserMaxPixelIntensity { get; set; }

        /// <summary>
        /// Gets or sets the intensity shown as black.
        /// </summary>
        public int UserMinPixelIntensity { get; set; }

        /// <summary>
        /// Gets the colour maps of the channel.
        /// </summary>
        public List<ChannelColorMap> ColorMaps { get; }

        /// <summary>
        /// Gets the channel's metadata.
        /// </summary>
        public Dictionary<string, string> Metadata { get; }
    }

    /// <summary>
    /// A colour applied to an intensity range of a channel.
    /// </summary>
    public class ChannelColorMap
    {
        /// <summary>
        /// Gets or sets the colour.
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// Gets or sets whether the colour is solid rather than a gradient.
        /// </summary>
        public bool IsSolid { get; set; }

        /// <summary>
        /// Gets or sets the lowest intensity of the range.
        /// </summary>
        public int UserMinPixelIntensity { get; set; }

        /// <summary>
        /// Gets or sets the highest intensity of the range.
        /// </summary>
        public int UserMaxPixelIntensity { get; set; }
    }
}
