// Stand-in for the host application's layer interfaces (Rendario.Applications.Perseus.Project).
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A layer of the project: a tile layer, an image pyramid layer or a group of layers.
    /// </summary>
    public interface ILayer
    {
        /// <summary>
        /// Gets the layer's unique id.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// Gets or sets the name shown to the user.
        /// </summary>
        string DisplayName { get; set; }
    }

    /// <summary>
    /// A layer that holds other layers.
    /// </summary>
    public interface ILayerGroup : ILayer
    {
        /// <summary>
        /// Gets the layers of the group, in display order.
        /// </summary>
        IList<ILayer> Layers { get; }
    }
}
