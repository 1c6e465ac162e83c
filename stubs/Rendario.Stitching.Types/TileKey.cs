// Stand-in for the stitching library's tile key (Rendario.Stitching.Types).
using System;
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// Identifies a tile by its row and column in the grid.
    /// </summary>
    [DataContract]
    public struct TileKey : IEquatable<TileKey>
    {
        [DataMember(Name = "Row", Order = 0)]
        private int row;

        [DataMember(Name = "Column", Order = 1)]
        private int column;

        /// <summary>
        /// Creates the key of the tile at the given row and column.
        /// </summary>
        public TileKey(int row, int column)
        {
            this.row = row;
            this.column = column;
        }

        /// <summary>
        /// The row of the tile.
        /// </summary>
        public int Row => this.row;

        /// <summary>
        /// The column of the tile.
        /// </summary>
        public int Column => this.column;

        /// <summary>
        /// True when both keys name the same cell.
        /// </summary>
        public static bool operator ==(TileKey left, TileKey right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// True when the keys name different cells.
        /// </summary>
        public static bool operator !=(TileKey left, TileKey right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// True when both keys name the same cell.
        /// </summary>
        public bool Equals(TileKey other)
        {
            return this.row == other.row && this.column == other.column;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return obj is TileKey other && this.Equals(other);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return HashCode.Combine(this.row, this.column);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"[{this.row},{this.column}]";
        }
    }
}
