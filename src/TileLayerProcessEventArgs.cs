namespace Rendario.Applications.Perseus.StitchManager
{
    using System;
    using Rendario.Applications.Perseus.Project;

    /// <summary>
    /// Args used to trigger possible actions on a TileLayer
    /// </summary>
    public class TileLayerProcessEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the TileLayerProcessEventArgs class
        /// </summary>
        /// <param name="tileLayer">
        /// The tile layer being processed
        /// </param>
        public TileLayerProcessEventArgs(TileLayer tileLayer)
        {
            // TileLayer has a public setter, so handlers can replace the layer for later handlers.
            this.TileLayer = tileLayer;
        }

        /// <summary>
        /// Gets or sets the tile layer for the event
        /// </summary>
        public TileLayer TileLayer { get; set; }
    }
}
