// Stand-in for the host application's tile of a tile layer (Rendario.Applications.Perseus.Project).
using System.Collections.Generic;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// One cell of a tile layer's grid and the images the host recorded for it.
    /// </summary>
    public class TileData
    {
        private readonly Dictionary<(int Channel, int Plane, int TimeFrame), string> imageFilenames =
            new Dictionary<(int Channel, int Plane, int TimeFrame), string>();

        /// <summary>
        /// Creates the tile at the given place of the layer's grid.
        /// </summary>
        internal TileData(TileLayer tileLayer, int column, int row)
        {
            this.TileLayer = tileLayer;
            this.Column = column;
            this.Row = row;
            this.RegistrationDetails = new RegistrationDetails();
        }

        /// <summary>
        /// Gets the layer the tile belongs to.
        /// </summary>
        public TileLayer TileLayer { get; }

        /// <summary>
        /// Gets the tile's row.
        /// </summary>
        public int Row { get; }

        /// <summary>
        /// Gets the tile's column.
        /// </summary>
        public int Column { get; }

        /// <summary>
        /// Gets or sets whether an image of the tile has been acquired.
        /// </summary>
        public bool Acquired { get; set; }

        /// <summary>
        /// Gets or sets whether the tile is queued for acquisition.
        /// </summary>
        public bool Queued { get; set; }

        /// <summary>
        /// Gets or sets whether the tile is being acquired.
        /// </summary>
        public bool InProgress { get; set; }

        /// <summary>
        /// Gets or sets the tile's registration state.
        /// </summary>
        public RegistrationDetails RegistrationDetails { get; set; }

        /// <summary>
        /// Returns the image file name recorded for the channel, plane and time frame
        /// (relative to the layer's tile folder), or null when there is none.
        /// </summary>
        public string GetImageFilename(int channel, int plane, int timeFrame)
        {
            lock (this.imageFilenames)
            {
                this.imageFilenames.TryGetValue((channel, plane, timeFrame), out string filename);
                return filename;
            }
        }

        /// <summary>
        /// Records the image file name of a channel, plane and time frame.
        /// </summary>
        internal void SetImageFilename(int channel, int plane, int timeFrame, string filename)
        {
            lock (this.imageFilenames)
            {
                this.imageFilenames[(channel, plane, timeFrame)] = filename;
            }
        }

        /// <summary>
        /// Forgets every recorded image.
        /// </summary>
        internal void ClearImageFilenames()
        {
            lock (this.imageFilenames)
            {
                this.imageFilenames.Clear();
            }
        }
    }
}
