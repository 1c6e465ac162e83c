// Stand-in for the host application's project watcher (Rendario.Applications.Perseus.Host).
using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Announces changes in the open project when the host reports them.
    /// </summary>
    public class ProjectWatcher : IProjectWatcher
    {
        /// <summary>
        /// Raised when a tile image moved to another cell.
        /// </summary>
        public event EventHandler<TileMovedEventArgs> TileMoved;

        /// <summary>
        /// Raised when a tile layer was resized.
        /// </summary>
        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;

        /// <summary>
        /// Raised when a tile layer resize has finished.
        /// </summary>
        public event EventHandler<TileLayerResizeEventArgs> TileLayerResizeFinished;

        /// <summary>
        /// Raised when another project was opened.
        /// </summary>
        public event EventHandler<ProjectChangeEventArgs> ProjectChanged;

        /// <summary>
        /// Raised when a layer was added.
        /// </summary>
        public event EventHandler<LayerAddedEventArgs> LayerAdded;

        /// <summary>
        /// Raised when a layer was removed.
        /// </summary>
        public event EventHandler<LayerRemovedEventArgs> LayerRemoved;

        /// <summary>
        /// Raises TileMoved.
        /// </summary>
        public void RaiseTileMoved(TileMovedEventArgs e)
        {
            this.TileMoved?.Invoke(this, e);
        }

        /// <summary>
        /// Raises TileLayerResized.
        /// </summary>
        public void RaiseTileLayerResized(TileLayerResizedEventArgs e)
        {
            this.TileLayerResized?.Invoke(this, e);
        }

        /// <summary>
        /// Raises TileLayerResizeFinished.
        /// </summary>
        public void RaiseTileLayerResizeFinished(TileLayerResizeEventArgs e)
        {
            this.TileLayerResizeFinished?.Invoke(this, e);
        }

        /// <summary>
        /// Raises ProjectChanged.
        /// </summary>
        public void RaiseProjectChanged(ProjectChangeEventArgs e)
        {
            this.ProjectChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises LayerAdded.
        /// </summary>
        public void RaiseLayerAdded(LayerAddedEventArgs e)
        {
            this.LayerAdded?.Invoke(this, e);
        }

        /// <summary>
        /// Raises LayerRemoved.
        /// </summary>
        public void RaiseLayerRemoved(LayerRemovedEventArgs e)
        {
            this.LayerRemoved?.Invoke(this, e);
        }
    }
}
