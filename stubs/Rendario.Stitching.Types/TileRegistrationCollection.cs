// Stand-in for the stitching library's registration collection (Rendario.Stitching.Types).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// The registrations of a tile set: at most one per pair of tiles, whichever its direction.
    /// </summary>
    [CollectionDataContract(ItemName = "TileRegistration")]
    public class TileRegistrationCollection : IEnumerable<TileRegistration>
    {
        private readonly Dictionary<(TileKey, TileKey), TileRegistration> registrations = new Dictionary<(TileKey, TileKey), TileRegistration>();

        /// <summary>
        /// Adds a registration; throws when the pair already has one.
        /// </summary>
        public void Add(TileRegistration registration)
        {
            (TileKey, TileKey) pair = PairOf(registration.ReferenceTile, registration.Tile);
            if (this.registrations.ContainsKey(pair))
            {
                throw new ArgumentException($"Tiles {registration.ReferenceTile} and {registration.Tile} already have a registration.");
            }

            this.registrations.Add(pair, registration);
        }

        /// <summary>
        /// Puts the registration in place of the one for the same pair, or adds it when there is none.
        /// </summary>
        public void Replace(TileRegistration registration)
        {
            this.registrations[PairOf(registration.ReferenceTile, registration.Tile)] = registration;
        }

        /// <summary>
        /// True when the two tiles have a registration, in either direction.
        /// </summary>
        public bool ContainsRegistration(TileKey referenceTile, TileKey tile)
        {
            return this.registrations.ContainsKey(PairOf(referenceTile, tile));
        }

        /// <summary>
        /// True when the tile has a registration with the cell on the given side.
        /// </summary>
        public bool ContainsRegistration(Tile tile, AdjacentPosition position)
        {
            return this.ContainsRegistration(tile.Key, TileSet.GetNeighborKey(tile.Key, position));
        }

        /// <summary>
        /// True when the tile takes part in any registration.
        /// </summary>
        public bool HasRegistrations(Tile tile)
        {
            return this.registrations.Values.Any(r => r.ReferenceTile == tile.Key || r.Tile == tile.Key);
        }

        /// <summary>
        /// The sides (left, top, right, bottom) on which the tile has a registration.
        /// </summary>
        public IEnumerable<AdjacentPosition> GetRegisteredNeighbors(Tile tile)
        {
            return TileSet.AllSides.Where(side => this.ContainsRegistration(tile, side)).ToList();
        }

        /// <summary>
        /// The registrations between the tile and its four neighbouring cells.
        /// </summary>
        public NeighborRegistrations GetRegistrationsToNeighbors(TileKey tile)
        {
            List<TileRegistration> found = TileSet.AllSides
                .Select(side => this.Find(tile, TileSet.GetNeighborKey(tile, side)))
                .Where(r => r != null)
                .ToList();
            return new NeighborRegistrations(found);
        }

        /// <summary>
        /// Returns copies of the registrations whose two tiles both lie inside the bounds (inclusive).
        /// </summary>
        public TileRegistrationCollection CreateSubCollection(int minRow, int minColumn, int maxRow, int maxColumn)
        {
            bool Inside(TileKey k) => k.Row >= minRow && k.Row <= maxRow && k.Column >= minColumn && k.Column <= maxColumn;
            return this.Copy(r => Inside(r.ReferenceTile) && Inside(r.Tile), 0, 0);
        }

        /// <summary>
        /// Returns an independent copy of the collection and its registrations.
        /// </summary>
        public TileRegistrationCollection Clone()
        {
            return this.Copy(r => true, 0, 0);
        }

        /// <summary>
        /// Enumerates the registrations.
        /// </summary>
        public IEnumerator<TileRegistration> GetEnumerator()
        {
            return this.registrations.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// The registration between the two tiles, in either direction, or null.
        /// </summary>
        internal TileRegistration Find(TileKey first, TileKey second)
        {
            return this.registrations.TryGetValue(PairOf(first, second), out TileRegistration registration) ? registration : null;
        }

        /// <summary>
        /// Removes every registration that involves the given tile.
        /// </summary>
        internal void RemoveAll(TileKey tile)
        {
            foreach (var pair in this.registrations.Keys.Where(p => p.Item1 == tile || p.Item2 == tile).ToList())
            {
                this.registrations.Remove(pair);
            }
        }

        /// <summary>
        /// Returns copies of the matching registrations with their keys moved by the given shift.
        /// </summary>
        internal TileRegistrationCollection Copy(Func<TileRegistration, bool> include, int rowShift, int columnShift)
        {
            var copy = new TileRegistrationCollection();
            foreach (TileRegistration registration in this.registrations.Values.Where(include))
            {
                copy.Add(registration.Clone(rowShift, columnShift));
            }

            return copy;
        }

        private static (TileKey, TileKey) PairOf(TileKey a, TileKey b)
        {
            bool aFirst = a.Row < b.Row || (a.Row == b.Row && a.Column <= b.Column);
            return aFirst ? (a, b) : (b, a);
        }
    }

    /// <summary>
    /// The registrations between one tile and its neighbours.
    /// </summary>
    public class NeighborRegistrations
    {
        internal NeighborRegistrations(IReadOnlyList<TileRegistration> registrations)
        {
            this.Registrations = registrations;
        }

        /// <summary>
        /// The registrations found.
        /// </summary>
        public IReadOnlyList<TileRegistration> Registrations { get; }
    }
}
