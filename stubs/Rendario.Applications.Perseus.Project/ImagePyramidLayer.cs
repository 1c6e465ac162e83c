// Stand-in for the host application's image pyramid layer (Rendario.Applications.Perseus.Project).
using System;
using System.Collections.Generic;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A layer showing one large image stored as a pyramid, e.g. a stitched tile layer.
    /// </summary>
    public class ImagePyramidLayer : ILayer
    {
        /// <summary>
        /// Creates an empty layer with a new id; the host's image pyramid manager fills its channels on import.
        /// The flag tells whether the source image still has to be converted to a pyramid; the stand-in does not use it.
        /// </summary>
        public ImagePyramidLayer(string name, bool convertSource)
        {
            this.Guid = Guid.NewGuid();
            this.DisplayName = name;
            this.NumPlanes = 1;
            this.NumTimeFrames = 1;
            this.StagePosition = Position.Empty;
            this.TransformHistory = new TransformHistory();
            this.ChannelGroups = new List<ChannelGroup>();
            this.ChannelDefinitions = new List<ChannelDefinition>();
        }

        /// <summary>
        /// Gets the layer's unique id.
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// Gets or sets the name shown to the user.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the plane shown.
        /// </summary>
        public int CurrentPlane { get; set; }

        /// <summary>
        /// Gets the transforms applied to the layer.
        /// </summary>
        public TransformHistory TransformHistory { get; }

        /// <summary>
        /// Gets the layer's channel groups.
        /// </summary>
        public IList<ChannelGroup> ChannelGroups { get; }

        /// <summary>
        /// Gets the layer's channels.
        /// </summary>
        public IList<ChannelDefinition> ChannelDefinitions { get; }

        /// <summary>
        /// Gets or sets whether the pyramid itself is the layer's source.
        /// </summary>
        public bool PyramidAsSource { get; set; }

        /// <summary>
        /// Gets or sets whether the layer is drawn with additive opacity.
        /// </summary>
        public bool AdditiveOpacity { get; set; }

        /// <summary>
        /// Gets or sets the horizontal field width of the image.
        /// </summary>
        public Length HorizontalFieldWidth { get; set; }

        /// <summary>
        /// Gets or sets the vertical field width of the image.
        /// </summary>
        public Length VerticalFieldWidth { get; set; }

        /// <summary>
        /// Gets or sets the stage position of the image's centre.
        /// </summary>
        public Position StagePosition { get; set; }

        /// <summary>
        /// Gets or sets the image's rotation on the stage, or null for none.
        /// </summary>
        public Angle LayerRotation { get; set; }

        /// <summary>
        /// Gets or sets whether the image is aligned to the stage.
        /// </summary>
        public bool IsAligned { get; set; }

        /// <summary>
        /// Gets or sets the number of planes.
        /// </summary>
        public int NumPlanes { get; set; }

        /// <summary>
        /// Gets or sets the number of time frames.
        /// </summary>
        public int NumTimeFrames { get; set; }

        /// <summary>
        /// Gets or sets the reference channel.
        /// </summary>
        public int ReferenceChannelIndex { get; set; }
    }
}
