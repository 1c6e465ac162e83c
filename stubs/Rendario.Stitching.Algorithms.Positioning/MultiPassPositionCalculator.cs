// Stand-in for the stitching library's registration-based position calculator (Rendario.Stitching.Algorithms.Positioning).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Extensions.Logging;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning
{
    /// <summary>
    /// Positions tiles from the valid registrations with their neighbours: each group of registered
    /// tiles is first laid out from its first tile, then every tile is moved, pass after pass, to the
    /// average of the positions its registered neighbours give it. The first tile of each group stays put.
    /// </summary>
    public class MultiPassPositionCalculator : ITileSetPositionCalculator
    {
        /// <summary>
        /// How far, in pixels, a registration may place a tile from its calculated position before the
        /// tile needs manual correction.
        /// </summary>
        private const float Tolerance = 5f;

        private readonly ILogger<MultiPassPositionCalculator> logger;

        /// <summary>
        /// Creates the calculator, with 3 passes.
        /// </summary>
        public MultiPassPositionCalculator(ILogger<MultiPassPositionCalculator> logger)
        {
            this.logger = logger;
            this.NumberOfPasses = 3;
        }

        /// <summary>
        /// The tiles to position.
        /// </summary>
        public TileSet TileSet { get; set; }

        /// <summary>
        /// The registrations between the tiles.
        /// </summary>
        public TileRegistrationCollection TileRegistrations { get; set; }

        /// <summary>
        /// How many averaging passes <see cref="CalculateAllPositions"/> makes.
        /// </summary>
        public int NumberOfPasses { get; set; }

        /// <summary>
        /// Moves the tile to the average of the positions its registered neighbours give it (the first
        /// tile of the set stays put) and updates its positioning details.
        /// </summary>
        public void CalculateTilePosition(Tile tile)
        {
            this.EnsurePosition(tile);
            if (tile != this.TileSet.Tiles.FirstOrDefault())
            {
                this.MoveToAverage(tile);
            }

            this.UpdateDetails(tile);
        }

        /// <summary>
        /// Positions all tiles and updates their positioning details.
        /// </summary>
        public void CalculateAllPositions()
        {
            List<Tile> tiles = this.TileSet.Tiles.ToList();
            tiles.ForEach(this.EnsurePosition);

            HashSet<Tile> anchors = this.LayOutIslands(tiles);
            for (int pass = 0; pass < this.NumberOfPasses; pass++)
            {
                foreach (Tile tile in tiles.Where(t => !anchors.Contains(t)))
                {
                    this.MoveToAverage(tile);
                }
            }

            tiles.ForEach(this.UpdateDetails);
            this.logger.LogDebug(
                "Positioned {Count} tiles in {Islands} groups with {Passes} passes.", tiles.Count, anchors.Count, this.NumberOfPasses);
        }

        /// <summary>
        /// Walks each group of registered tiles from its first tile, placing every tile reached from the
        /// one it was reached from. Returns the first tile of each group.
        /// </summary>
        private HashSet<Tile> LayOutIslands(List<Tile> tiles)
        {
            var anchors = new HashSet<Tile>();
            var placed = new HashSet<Tile>();
            foreach (Tile start in tiles)
            {
                if (!placed.Add(start))
                {
                    continue;
                }

                anchors.Add(start);
                var queue = new Queue<Tile>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    Tile current = queue.Dequeue();
                    foreach (Tile neighbor in this.TileSet.GetNeighbors(current).Where(n => !placed.Contains(n)))
                    {
                        PointF? estimate = this.Estimate(neighbor, current);
                        if (estimate.HasValue)
                        {
                            neighbor.Position = estimate.Value;
                            placed.Add(neighbor);
                            queue.Enqueue(neighbor);
                        }
                    }
                }
            }

            return anchors;
        }

        private void MoveToAverage(Tile tile)
        {
            List<PointF> estimates = this.Estimates(tile);
            if (estimates.Count > 0)
            {
                tile.Position = new PointF(estimates.Average(e => e.X), estimates.Average(e => e.Y));
            }
        }

        private void UpdateDetails(Tile tile)
        {
            List<PointF> estimates = this.Estimates(tile);
            tile.PositioningDetails = new TilePositioningDetails
            {
                IsValidPosition = estimates.Count > 0 || this.TileSet.GetNeighbors(tile).Count == 0,
                RequiresManualCorrection = estimates.Any(e => Distance(e, tile.Position) > Tolerance),
            };
        }

        /// <summary>
        /// The positions the tile's validly registered neighbours give it.
        /// </summary>
        private List<PointF> Estimates(Tile tile)
        {
            return this.TileSet.GetNeighbors(tile)
                .Select(neighbor => this.Estimate(tile, neighbor))
                .Where(e => e.HasValue)
                .Select(e => e.Value)
                .ToList();
        }

        /// <summary>
        /// The position of the tile given by its neighbour's position and their registration, or null
        /// when they have no valid registration.
        /// </summary>
        private PointF? Estimate(Tile tile, Tile neighbor)
        {
            TileRegistration registration = this.TileRegistrations?.Find(tile.Key, neighbor.Key);
            if (registration == null || !registration.IsValid || !neighbor.HasPosition)
            {
                return null;
            }

            float sign = registration.Tile == tile.Key ? 1 : -1;
            return new PointF(
                neighbor.Position.X + (sign * registration.OffsetX),
                neighbor.Position.Y + (sign * registration.OffsetY));
        }

        private void EnsurePosition(Tile tile)
        {
            if (!tile.HasPosition)
            {
                tile.Position = InitialPositionCalculator.GetGridPosition(this.TileSet, tile);
                tile.HasPosition = true;
            }
        }

        private static double Distance(PointF a, PointF b)
        {
            return Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));
        }
    }
}
