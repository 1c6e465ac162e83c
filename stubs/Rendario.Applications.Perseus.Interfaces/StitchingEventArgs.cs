// Stand-in for the host application's stitch manager event arguments (Rendario.Applications.Perseus.Interfaces).
using System;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Arguments of a stitching state change.
    /// </summary>
    public class StateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new state.
        /// </summary>
        public StitchingState State { get; set; }

        /// <summary>
        /// The error that caused the state, or null.
        /// </summary>
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// Arguments of a stitching progress change.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new progress.
        /// </summary>
        public Percentage Progress { get; set; }
    }

    /// <summary>
    /// Arguments of a change of the current activity.
    /// </summary>
    public class CurrentActivityDescriptionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// What the stitch manager is doing now.
        /// </summary>
        public string CurrentActivityDescription { get; set; }
    }

    /// <summary>
    /// Arguments of a tile entering or leaving the registration queue.
    /// </summary>
    public class TileRegistrationEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments for the given tile.
        /// </summary>
        public TileRegistrationEventArgs(TileData tile)
        {
            this.Tile = tile;
        }

        /// <summary>
        /// The tile.
        /// </summary>
        public TileData Tile { get; }
    }

    /// <summary>
    /// Arguments of the end of a stitch.
    /// </summary>
    public class StitchingCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments.
        /// </summary>
        public StitchingCompletedEventArgs(IImageLayer source, IImageLayer result, string targetFilename = null, Exception error = null)
        {
            this.Source = source;
            this.Result = result;
            this.TargetFilename = targetFilename;
            this.Error = error;
        }

        /// <summary>
        /// The stitched layer.
        /// </summary>
        public IImageLayer Source { get; }

        /// <summary>
        /// The layer made from the stitched image, or null when none was imported.
        /// </summary>
        public IImageLayer Result { get; }

        /// <summary>
        /// The output file when none was imported, or null.
        /// </summary>
        public string TargetFilename { get; }

        /// <summary>
        /// The error that ended the stitch, or null.
        /// </summary>
        public Exception Error { get; }
    }
}
