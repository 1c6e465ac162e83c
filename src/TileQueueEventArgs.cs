namespace Rendario.Applications.Perseus.StitchManager
{
    using System;
    using Rendario.Applications.Perseus.Project;

    /// <summary>
    /// Args used to transmit a tile with events relating to tile queues
    /// </summary>
    public class TileQueueEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the TileQueueEventArgs class
        /// </summary>
        /// <param name="tile">
        /// The tile to transmit with the arguments
        /// </param>
        public TileQueueEventArgs(TileData tile)
        {
            // Tile has a private setter, so it is fixed once the event is raised.
            this.Tile = tile;
        }

        /// <summary>
        /// Gets the tile transmitted with this event
        /// </summary>
        public TileData Tile { get; private set; }
    }
}
