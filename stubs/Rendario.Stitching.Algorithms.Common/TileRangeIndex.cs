// Stand-in for the stitching library's tile range (Rendario.Stitching.Algorithms.Common).
using System;
using System.Linq;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Common
{
    /// <summary>
    /// The smallest and largest row and column that hold a tile.
    /// </summary>
    public class TileRangeIndex
    {
        private TileRangeIndex(int minRow, int maxRow, int minColumn, int maxColumn)
        {
            this.MinRow = minRow;
            this.MaxRow = maxRow;
            this.MinColumn = minColumn;
            this.MaxColumn = maxColumn;
        }

        /// <summary>The first row holding a tile.</summary>
        public int MinRow { get; }

        /// <summary>The last row holding a tile.</summary>
        public int MaxRow { get; }

        /// <summary>The first column holding a tile.</summary>
        public int MinColumn { get; }

        /// <summary>The last column holding a tile.</summary>
        public int MaxColumn { get; }

        /// <summary>
        /// The range of the present tiles; throws when there is none.
        /// </summary>
        public static TileRangeIndex FromTiles(TileCollection tiles)
        {
            if (!tiles.Any())
            {
                throw new InvalidOperationException("The tile set holds no tiles.");
            }

            return new TileRangeIndex(
                tiles.Min(t => t.Row), tiles.Max(t => t.Row), tiles.Min(t => t.Column), tiles.Max(t => t.Column));
        }
    }
}
