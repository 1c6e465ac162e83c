// Stand-in for the stitching library's tile set (Rendario.Stitching.Types).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// A grid of tiles (rows by columns) with their overlap and image size. Cells may be empty.
    /// </summary>
    [DataContract]
    public class TileSet
    {
        [DataMember(Name = "TileWidth", Order = 4)]
        private int tileWidth;

        [DataMember(Name = "TileHeight", Order = 5)]
        private int tileHeight;

        [DataMember(Name = "TileImageFolder", Order = 6)]
        private string tileImageFolder;

        /// <summary>
        /// The present tiles, filled only while the set is being written or read.
        /// </summary>
        [DataMember(Name = "Tiles", Order = 7)]
        private List<Tile> serializedTiles;

        private TileCollection tiles;

        /// <summary>
        /// Creates an empty tile set.
        /// </summary>
        /// <param name="rows">The number of rows.</param>
        /// <param name="columns">The number of columns.</param>
        /// <param name="overlapX">The horizontal overlap as a fraction (0.1 = 10 %).</param>
        /// <param name="overlapY">The vertical overlap as a fraction.</param>
        /// <param name="tileSize">The size of a tile image in pixels.</param>
        public TileSet(int rows, int columns, double overlapX, double overlapY, Size tileSize)
        {
            this.Rows = rows;
            this.Columns = columns;
            this.OverlapX = overlapX;
            this.OverlapY = overlapY;
            this.TileSize = tileSize;
            this.tiles = new TileCollection(rows, columns);
        }

        /// <summary>
        /// The number of rows of the grid.
        /// </summary>
        [DataMember(Order = 0)]
        public int Rows { get; private set; }

        /// <summary>
        /// The number of columns of the grid.
        /// </summary>
        [DataMember(Order = 1)]
        public int Columns { get; private set; }

        /// <summary>
        /// The horizontal overlap of neighbouring tiles as a fraction of the tile width.
        /// </summary>
        [DataMember(Order = 2)]
        public double OverlapX { get; set; }

        /// <summary>
        /// The vertical overlap of neighbouring tiles as a fraction of the tile height.
        /// </summary>
        [DataMember(Order = 3)]
        public double OverlapY { get; set; }

        /// <summary>
        /// The size of a tile image in pixels.
        /// </summary>
        public Size TileSize
        {
            get => new Size(this.tileWidth, this.tileHeight);
            private set
            {
                this.tileWidth = value.Width;
                this.tileHeight = value.Height;
            }
        }

        /// <summary>
        /// The folder of the tile images. Setting it rebases the full paths of the present tiles.
        /// </summary>
        public string TileImageFolder
        {
            get => this.tileImageFolder;
            set
            {
                this.tileImageFolder = value;
                if (value != null)
                {
                    foreach (Tile tile in this.tiles.Where(t => !string.IsNullOrEmpty(t.ImageFileName)))
                    {
                        tile.ImageFileFullPath = Path.Combine(value, tile.ImageFileName);
                    }
                }
            }
        }

        /// <summary>
        /// The tiles, indexed by [row, column].
        /// </summary>
        public TileCollection Tiles => this.tiles;

        /// <summary>
        /// True when at least one cell of the grid holds no tile.
        /// </summary>
        public bool IsSparse => this.tiles.Count() < this.Rows * this.Columns;

        /// <summary>
        /// Creates a tile set without tiles and without overlap.
        /// </summary>
        public static TileSet CreateEmptyTileSet(int rows, int columns, Size tileSize, string imageFolder)
        {
            return new TileSet(rows, columns, 0, 0, tileSize) { TileImageFolder = imageFolder };
        }

        /// <summary>
        /// True when the cell lies in the grid and holds a tile.
        /// </summary>
        public bool HasTile(int row, int column)
        {
            return this.tiles.Contains(row, column);
        }

        /// <summary>
        /// The tile in the given cell, or null when the cell is empty.
        /// </summary>
        public Tile GetTile(int row, int column)
        {
            return this.tiles[row, column];
        }

        /// <summary>
        /// The tile in the given cell, or null when the cell is empty.
        /// </summary>
        public Tile GetTile(TileKey key)
        {
            return this.tiles[key.Row, key.Column];
        }

        /// <summary>
        /// The neighbour of the tile on the given side; throws when there is none.
        /// </summary>
        public Tile GetNeighbor(Tile tile, AdjacentPosition position)
        {
            return this.TryGetNeighbor(tile, position)
                ?? throw new InvalidOperationException($"Tile {tile.Key} has no {position} neighbour.");
        }

        /// <summary>
        /// The neighbour of the tile on the given side, or null when there is none.
        /// </summary>
        public Tile TryGetNeighbor(Tile tile, AdjacentPosition position)
        {
            TileKey key = GetNeighborKey(tile.Key, position);
            return this.HasTile(key.Row, key.Column) ? this.tiles[key.Row, key.Column] : null;
        }

        /// <summary>
        /// True when the tile has a neighbour on the given side.
        /// </summary>
        public bool HasNeighbor(Tile tile, AdjacentPosition position)
        {
            return this.TryGetNeighbor(tile, position) != null;
        }

        /// <summary>
        /// The present neighbours of the tile (left, top, right, bottom).
        /// </summary>
        public List<Tile> GetNeighbors(Tile tile)
        {
            return AllSides.Select(side => this.TryGetNeighbor(tile, side)).Where(t => t != null).ToList();
        }

        /// <summary>
        /// Adds a tile to the cell, or updates the image of the tile already there, and returns it.
        /// The set's tile size becomes the given size.
        /// </summary>
        public Tile AddOrUpdateTile(int row, int column, Size tileSize, string fileName, string fullPath)
        {
            this.TileSize = tileSize;
            Tile tile = this.tiles[row, column];
            if (tile == null)
            {
                tile = new Tile(row, column, fileName, fullPath);
                this.tiles.Add(tile);
            }
            else
            {
                tile.ImageFileName = fileName;
                tile.ImageFileFullPath = fullPath;
            }

            return tile;
        }

        /// <summary>
        /// Returns a set of the same grid size holding copies of the tiles inside the given bounds
        /// (inclusive); the other cells are empty.
        /// </summary>
        public TileSet CreateSubSet(int minRow, int minColumn, int maxRow, int maxColumn)
        {
            return this.Copy(t => t.Row >= minRow && t.Row <= maxRow && t.Column >= minColumn && t.Column <= maxColumn);
        }

        /// <summary>
        /// Returns an independent copy of the set and its tiles.
        /// </summary>
        public TileSet CreateCopy()
        {
            return this.Copy(t => true);
        }

        /// <summary>
        /// The four sides, in the order left, top, right, bottom.
        /// </summary>
        internal static readonly AdjacentPosition[] AllSides =
        {
            AdjacentPosition.Left, AdjacentPosition.Top, AdjacentPosition.Right, AdjacentPosition.Bottom,
        };

        /// <summary>
        /// The key of the cell next to the given one on the given side (it may lie off the grid).
        /// </summary>
        internal static TileKey GetNeighborKey(TileKey key, AdjacentPosition position)
        {
            switch (position)
            {
                case AdjacentPosition.Left:
                    return new TileKey(key.Row, key.Column - 1);
                case AdjacentPosition.Right:
                    return new TileKey(key.Row, key.Column + 1);
                case AdjacentPosition.Top:
                    return new TileKey(key.Row - 1, key.Column);
                default:
                    return new TileKey(key.Row + 1, key.Column);
            }
        }

        /// <summary>
        /// Changes the grid size and moves every tile by the given number of rows and columns;
        /// tiles that fall off the grid are dropped.
        /// </summary>
        internal void Resize(int rows, int columns, int rowShift, int columnShift)
        {
            List<Tile> present = this.tiles.ToList();
            this.Rows = rows;
            this.Columns = columns;
            this.tiles = new TileCollection(rows, columns);
            foreach (Tile tile in present)
            {
                tile.Row += rowShift;
                tile.Column += columnShift;
                if (tile.Row >= 0 && tile.Row < rows && tile.Column >= 0 && tile.Column < columns)
                {
                    this.tiles.Add(tile);
                }
            }
        }

        private TileSet Copy(Func<Tile, bool> include)
        {
            var copy = new TileSet(this.Rows, this.Columns, this.OverlapX, this.OverlapY, this.TileSize)
            {
                tileImageFolder = this.tileImageFolder,
            };
            foreach (Tile tile in this.tiles.Where(include))
            {
                copy.tiles.Add(tile.Clone());
            }

            return copy;
        }

        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            this.serializedTiles = this.tiles.ToList();
        }

        [OnSerialized]
        private void OnSerialized(StreamingContext context)
        {
            this.serializedTiles = null;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            this.tiles = new TileCollection(this.Rows, this.Columns);
            foreach (Tile tile in this.serializedTiles ?? new List<Tile>())
            {
                this.tiles.Add(tile);
            }

            this.serializedTiles = null;
        }
    }
}
