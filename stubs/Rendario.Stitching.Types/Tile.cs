// Stand-in for the stitching library's tile (Rendario.Stitching.Types).
using System.Drawing;
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// One image of a tile set, placed at a grid cell and at a pixel position on the canvas.
    /// </summary>
    [DataContract]
    public class Tile
    {
        [DataMember(Name = "X", Order = 4)]
        private float x;

        [DataMember(Name = "Y", Order = 5)]
        private float y;

        /// <summary>
        /// Creates a tile without a position.
        /// </summary>
        public Tile(int row, int column, string imageFileName, string imageFileFullPath)
        {
            this.Row = row;
            this.Column = column;
            this.ImageFileName = imageFileName;
            this.ImageFileFullPath = imageFileFullPath;
            this.PositioningDetails = new TilePositioningDetails();
        }

        /// <summary>
        /// The grid row.
        /// </summary>
        [DataMember(Order = 0)]
        public int Row { get; internal set; }

        /// <summary>
        /// The grid column.
        /// </summary>
        [DataMember(Order = 1)]
        public int Column { get; internal set; }

        /// <summary>
        /// The image file name, relative to the tile set's image folder.
        /// </summary>
        [DataMember(Order = 2)]
        public string ImageFileName { get; internal set; }

        /// <summary>
        /// The full path of the image file.
        /// </summary>
        [DataMember(Order = 3)]
        public string ImageFileFullPath { get; internal set; }

        /// <summary>
        /// The top-left corner of the tile on the canvas, in pixels.
        /// </summary>
        public PointF Position
        {
            get => new PointF(this.x, this.y);
            set
            {
                this.x = value.X;
                this.y = value.Y;
            }
        }

        /// <summary>
        /// True once a position has been calculated.
        /// </summary>
        [DataMember(Order = 6)]
        public bool HasPosition { get; set; }

        /// <summary>
        /// How the position was obtained.
        /// </summary>
        [DataMember(Order = 7)]
        public TilePositioningDetails PositioningDetails { get; internal set; }

        /// <summary>
        /// The key of the tile's cell.
        /// </summary>
        internal TileKey Key => new TileKey(this.Row, this.Column);

        /// <summary>
        /// Returns an independent copy of the tile.
        /// </summary>
        internal Tile Clone()
        {
            return new Tile(this.Row, this.Column, this.ImageFileName, this.ImageFileFullPath)
            {
                Position = this.Position,
                HasPosition = this.HasPosition,
                PositioningDetails = new TilePositioningDetails
                {
                    IsValidPosition = this.PositioningDetails.IsValidPosition,
                    RequiresManualCorrection = this.PositioningDetails.RequiresManualCorrection,
                },
            };
        }
    }

    /// <summary>
    /// How a tile's position was obtained by the position calculator.
    /// </summary>
    [DataContract]
    public class TilePositioningDetails
    {
        /// <summary>
        /// True when the position follows from a valid registration, or the tile has no neighbour.
        /// </summary>
        [DataMember]
        public bool IsValidPosition { get; set; }

        /// <summary>
        /// True when the tile's registrations disagree beyond the tolerance.
        /// </summary>
        [DataMember]
        public bool RequiresManualCorrection { get; set; }
    }
}
