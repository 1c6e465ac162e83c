// Stand-in for the host application's layer group (Rendario.Applications.Perseus.Project).
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A named group of layers in a project.
    /// </summary>
    public class LayerGroup : ILayerGroup
    {
        /// <summary>
        /// Creates an empty group with a new id.
        /// </summary>
        public LayerGroup(string displayName)
        {
            this.Guid = Guid.NewGuid();
            this.DisplayName = displayName;
            this.Layers = new List<ILayer>();
        }

        /// <summary>
        /// Gets the group's unique id.
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// Gets or sets the name shown to the user.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets the layers of the group, in display order.
        /// </summary>
        public IList<ILayer> Layers { get; }
    }
}
