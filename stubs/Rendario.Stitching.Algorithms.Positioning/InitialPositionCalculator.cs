// Stand-in for the stitching library's grid position calculator (Rendario.Stitching.Algorithms.Positioning).
using System.Drawing;
using System.Linq;
using Microsoft.Extensions.Logging;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning
{
    /// <summary>
    /// Places tiles at their nominal grid positions: column × width × (1 − OverlapX),
    /// row × height × (1 − OverlapY).
    /// </summary>
    public class InitialPositionCalculator : ITileSetPositionCalculator
    {
        private readonly TileSet tileSet;
        private readonly ILogger<InitialPositionCalculator> logger;

        /// <summary>
        /// Creates the calculator for the tile set.
        /// </summary>
        public InitialPositionCalculator(TileSet tileSet, ILogger<InitialPositionCalculator> logger)
        {
            this.tileSet = tileSet;
            this.logger = logger;
        }

        /// <summary>
        /// Puts the tile at its grid position and clears its positioning details.
        /// </summary>
        public void CalculateTilePosition(Tile tile)
        {
            tile.Position = GetGridPosition(this.tileSet, tile);
            tile.HasPosition = true;
            tile.PositioningDetails = new TilePositioningDetails();
        }

        /// <summary>
        /// Puts every tile at its grid position.
        /// </summary>
        public void CalculateAllPositions()
        {
            foreach (Tile tile in this.tileSet.Tiles)
            {
                this.CalculateTilePosition(tile);
            }

            this.logger.LogDebug("Placed {Count} tiles on the grid.", this.tileSet.Tiles.Count());
        }

        /// <summary>
        /// The nominal top-left corner of the tile in pixels.
        /// </summary>
        internal static PointF GetGridPosition(TileSet tileSet, Tile tile)
        {
            return new PointF(
                (float)(tile.Column * tileSet.TileSize.Width * (1 - tileSet.OverlapX)),
                (float)(tile.Row * tileSet.TileSize.Height * (1 - tileSet.OverlapY)));
        }
    }
}
