// Stand-in for the stitching library's tile grid (Rendario.Stitching.Types).
using System.Collections;
using System.Collections.Generic;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// The tiles of a tile set, held in a grid indexed by [row, column]; a cell may be empty.
    /// </summary>
    public class TileCollection : IEnumerable<Tile>
    {
        private readonly Tile[,] cells;

        internal TileCollection(int rows, int columns)
        {
            this.cells = new Tile[rows, columns];
        }

        /// <summary>
        /// The tile in the given cell, or null when the cell is empty.
        /// </summary>
        public Tile this[int row, int column] => this.cells[row, column];

        /// <summary>
        /// Puts the tile into the cell given by its Row and Column, replacing any tile there.
        /// </summary>
        public void Add(Tile tile)
        {
            this.cells[tile.Row, tile.Column] = tile;
        }

        /// <summary>
        /// Enumerates the present tiles row by row.
        /// </summary>
        public IEnumerator<Tile> GetEnumerator()
        {
            for (int row = 0; row < this.cells.GetLength(0); row++)
            {
                for (int column = 0; column < this.cells.GetLength(1); column++)
                {
                    if (this.cells[row, column] != null)
                    {
                        yield return this.cells[row, column];
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        internal bool Contains(int row, int column)
        {
            return row >= 0 && column >= 0 && row < this.cells.GetLength(0) && column < this.cells.GetLength(1)
                && this.cells[row, column] != null;
        }

        internal void Clear(int row, int column)
        {
            this.cells[row, column] = null;
        }
    }
}
