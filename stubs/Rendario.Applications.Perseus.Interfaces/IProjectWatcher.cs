// Stand-in for the host application's project watcher contract (Rendario.Applications.Perseus.Interfaces).
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Reports changes in the open project.
    /// </summary>
    public interface IProjectWatcher
    {
        /// <summary>
        /// Raised when a tile image moved to another cell.
        /// </summary>
        event EventHandler<TileMovedEventArgs> TileMoved;

        /// <summary>
        /// Raised when a tile layer was resized.
        /// </summary>
        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;

        /// <summary>
        /// Raised when a tile layer resize has finished.
        /// </summary>
        event EventHandler<TileLayerResizeEventArgs> TileLayerResizeFinished;

        /// <summary>
        /// Raised when another project was opened.
        /// </summary>
        event EventHandler<ProjectChangeEventArgs> ProjectChanged;

        /// <summary>
        /// Raised when a layer was added.
        /// </summary>
        event EventHandler<LayerAddedEventArgs> LayerAdded;

        /// <summary>
        /// Raised when a layer was removed.
        /// </summary>
        event EventHandler<LayerRemovedEventArgs> LayerRemoved;
    }
}
