// Stand-in for the stitching library's canvas measurement (Rendario.Stitching.Algorithms.Common).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Common
{
    /// <summary>
    /// Measures the canvas covered by the positioned tiles of a tile set, in pixels.
    /// </summary>
    public class CanvasAnalyzer
    {
        private readonly TileSet tileSet;

        /// <summary>
        /// Creates the analyzer for the tile set.
        /// </summary>
        public CanvasAnalyzer(TileSet tileSet)
        {
            this.tileSet = tileSet;
        }

        /// <summary>
        /// The bounding box of all positioned tiles; empty when there is none.
        /// </summary>
        public Rectangle GetFullStitchingArea()
        {
            List<RectangleF> areas = this.TileAreas().Select(a => a.Area).ToList();
            if (areas.Count == 0)
            {
                return Rectangle.Empty;
            }

            return FromEdges(areas.Min(a => a.Left), areas.Min(a => a.Top), areas.Max(a => a.Right), areas.Max(a => a.Bottom));
        }

        /// <summary>
        /// The inner box that the tiles of the outer rows and columns all cover: its left edge is the
        /// rightmost left edge of the first column, its right edge the leftmost right edge of the last
        /// column, and likewise for the top and bottom rows. Empty when there is no positioned tile.
        /// </summary>
        public Rectangle GetCroppedStitchingArea()
        {
            var areas = this.TileAreas().ToList();
            if (areas.Count == 0)
            {
                return Rectangle.Empty;
            }

            int minRow = areas.Min(a => a.Tile.Row);
            int maxRow = areas.Max(a => a.Tile.Row);
            int minColumn = areas.Min(a => a.Tile.Column);
            int maxColumn = areas.Max(a => a.Tile.Column);
            return FromEdges(
                areas.Where(a => a.Tile.Column == minColumn).Max(a => a.Area.Left),
                areas.Where(a => a.Tile.Row == minRow).Max(a => a.Area.Top),
                areas.Where(a => a.Tile.Column == maxColumn).Min(a => a.Area.Right),
                areas.Where(a => a.Tile.Row == maxRow).Min(a => a.Area.Bottom));
        }

        private IEnumerable<(Tile Tile, RectangleF Area)> TileAreas()
        {
            SizeF size = this.tileSet.TileSize;
            return this.tileSet.Tiles.Where(t => t.HasPosition).Select(t => (t, new RectangleF(t.Position, size)));
        }

        /// <summary>
        /// The rectangle between the edges, rounded to whole pixels; no smaller than empty.
        /// </summary>
        private static Rectangle FromEdges(float left, float top, float right, float bottom)
        {
            int l = (int)Math.Round(left);
            int t = (int)Math.Round(top);
            return new Rectangle(l, t, Math.Max(0, (int)Math.Round(right) - l), Math.Max(0, (int)Math.Round(bottom) - t));
        }
    }
}
