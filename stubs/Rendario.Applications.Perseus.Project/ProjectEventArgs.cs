// Stand-in for the host application's project event arguments (Rendario.Applications.Perseus.Project).
using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Tells that the open project was replaced.
    /// </summary>
    public class ProjectChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the project that was open, or null.
        /// </summary>
        public PerseusProject OldProject { get; set; }

        /// <summary>
        /// Gets or sets the project now open, or null.
        /// </summary>
        public PerseusProject NewProject { get; set; }
    }

    /// <summary>
    /// Tells that a layer was added to the project.
    /// </summary>
    public class LayerAddedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the added layer.
        /// </summary>
        public ILayer Layer { get; set; }
    }

    /// <summary>
    /// Tells that a layer was removed from the project.
    /// </summary>
    public class LayerRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the removed layer.
        /// </summary>
        public ILayer Layer { get; set; }
    }
}
