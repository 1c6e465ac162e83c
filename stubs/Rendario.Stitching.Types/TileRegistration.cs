// Stand-in for the stitching library's tile registration (Rendario.Stitching.Types).
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// The measured offset between two neighbouring tiles: the position of <see cref="Tile"/>
    /// minus the position of <see cref="ReferenceTile"/>, in pixels.
    /// </summary>
    [DataContract]
    public class TileRegistration
    {
        /// <summary>
        /// Creates a valid registration.
        /// </summary>
        /// <param name="referenceTile">The tile the offset is measured from.</param>
        /// <param name="tile">The tile the offset is measured to.</param>
        /// <param name="offsetX">Horizontal position of the tile minus that of the reference tile, in pixels.</param>
        /// <param name="offsetY">Vertical position of the tile minus that of the reference tile, in pixels.</param>
        public TileRegistration(TileKey referenceTile, TileKey tile, float offsetX, float offsetY)
        {
            this.ReferenceTile = referenceTile;
            this.Tile = tile;
            this.OffsetX = offsetX;
            this.OffsetY = offsetY;
            this.IsValid = true;
        }

        /// <summary>
        /// The tile the offset is measured from.
        /// </summary>
        [DataMember(Order = 0)]
        public TileKey ReferenceTile { get; private set; }

        /// <summary>
        /// The tile the offset is measured to.
        /// </summary>
        [DataMember(Order = 1)]
        public TileKey Tile { get; private set; }

        /// <summary>
        /// Horizontal position of <see cref="Tile"/> minus that of <see cref="ReferenceTile"/>, in pixels.
        /// </summary>
        [DataMember(Order = 2)]
        public float OffsetX { get; private set; }

        /// <summary>
        /// Vertical position of <see cref="Tile"/> minus that of <see cref="ReferenceTile"/>, in pixels.
        /// </summary>
        [DataMember(Order = 3)]
        public float OffsetY { get; private set; }

        /// <summary>
        /// True when the registration may be used for positioning.
        /// </summary>
        [DataMember(Order = 4)]
        public bool IsValid { get; set; }

        /// <summary>
        /// Returns a copy whose tile keys are moved by the given number of rows and columns.
        /// </summary>
        internal TileRegistration Clone(int rowShift = 0, int columnShift = 0)
        {
            return new TileRegistration(
                new TileKey(this.ReferenceTile.Row + rowShift, this.ReferenceTile.Column + columnShift),
                new TileKey(this.Tile.Row + rowShift, this.Tile.Column + columnShift),
                this.OffsetX,
                this.OffsetY)
            {
                IsValid = this.IsValid,
            };
        }
    }
}
