// Stand-in for the stitching library's position calculator interface (Rendario.Stitching.Algorithms.Positioning).
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning
{
    /// <summary>
    /// Calculates the canvas positions of the tiles of a tile set.
    /// </summary>
    public interface ITileSetPositionCalculator
    {
        /// <summary>
        /// Calculates the position of one tile.
        /// </summary>
        void CalculateTilePosition(Tile tile);

        /// <summary>
        /// Calculates the positions of all tiles.
        /// </summary>
        void CalculateAllPositions();
    }
}
