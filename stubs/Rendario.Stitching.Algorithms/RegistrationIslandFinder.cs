// Stand-in for the stitching library's island finder (Rendario.Stitching.Algorithms).
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms
{
    /// <summary>
    /// Finds the islands of a tile set: the groups of tiles joined to each other by valid
    /// registrations between neighbours.
    /// </summary>
    public class RegistrationIslandFinder
    {
        private readonly TileSet tileSet;
        private readonly TileRegistrationCollection registrations;
        private readonly Dictionary<Tile, RegistrationIsland> islandOfTile = new Dictionary<Tile, RegistrationIsland>();

        /// <summary>
        /// Creates the finder for the tile set and its registrations.
        /// </summary>
        public RegistrationIslandFinder(TileSet tileSet, TileRegistrationCollection registrations)
        {
            this.tileSet = tileSet;
            this.registrations = registrations;
        }

        /// <summary>
        /// Groups the present tiles into islands.
        /// </summary>
        public void FindIslands()
        {
            this.islandOfTile.Clear();
            foreach (Tile start in this.tileSet.Tiles.Where(t => !this.islandOfTile.ContainsKey(t)))
            {
                var island = new RegistrationIsland();
                var queue = new Queue<Tile>();
                this.Join(start, island, queue);
                while (queue.Count > 0)
                {
                    Tile current = queue.Dequeue();
                    foreach (Tile neighbor in this.tileSet.GetNeighbors(current))
                    {
                        TileRegistration registration = this.registrations.Find(current.Key, neighbor.Key);
                        if (registration != null && registration.IsValid && !this.islandOfTile.ContainsKey(neighbor))
                        {
                            this.Join(neighbor, island, queue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The island that holds the tile; islands are compared by reference.
        /// </summary>
        public RegistrationIsland GetIslandForTile(Tile tile)
        {
            return this.islandOfTile.TryGetValue(tile, out RegistrationIsland island)
                ? island
                : throw new InvalidOperationException($"Tile [{tile.Row},{tile.Column}] is in no island; call FindIslands first.");
        }

        private void Join(Tile tile, RegistrationIsland island, Queue<Tile> queue)
        {
            this.islandOfTile[tile] = island;
            island.Tiles.Add(tile);
            queue.Enqueue(tile);
        }
    }

    /// <summary>
    /// A group of tiles joined by valid registrations.
    /// </summary>
    public class RegistrationIsland
    {
        /// <summary>
        /// The tiles of the island.
        /// </summary>
        public List<Tile> Tiles { get; } = new List<Tile>();
    }
}
