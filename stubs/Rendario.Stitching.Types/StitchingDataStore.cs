// Stand-in for the stitching library's persisted registration data (Rendario.Stitching.Types).
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// The tile set of a tile layer together with the registrations measured between its tiles.
    /// </summary>
    [DataContract]
    public class StitchingDataStore : IDisposable
    {
        private object syncObject;

        /// <summary>
        /// Creates a store for the tile set, without registrations.
        /// </summary>
        public StitchingDataStore(TileSet tileSet)
        {
            this.TileSet = tileSet;
            this.Registrations = new TileRegistrationCollection();
        }

        /// <summary>
        /// The tiles and their positions.
        /// </summary>
        [DataMember(Order = 0)]
        public TileSet TileSet { get; private set; }

        /// <summary>
        /// The registrations between neighbouring tiles.
        /// </summary>
        [DataMember(Order = 1)]
        public TileRegistrationCollection Registrations { get; private set; }

        /// <summary>
        /// The object to lock while reading or changing the store. It is not stored and is created
        /// on first use, also after reading the store from a file.
        /// </summary>
        public object SyncObject => LazyInitializer.EnsureInitialized(ref this.syncObject);

        /// <summary>
        /// Changes the grid from the old to the new size. Rows added at the top (<paramref name="up"/>)
        /// or columns added on the left (<paramref name="left"/>) move the tiles and registrations
        /// down or right by the number added; whatever falls off the grid is dropped.
        /// </summary>
        public void Resize(int oldRows, int oldColumns, int newRows, int newColumns, bool left, bool up)
        {
            int rowShift = up ? newRows - oldRows : 0;
            int columnShift = left ? newColumns - oldColumns : 0;
            this.TileSet.Resize(newRows, newColumns, rowShift, columnShift);

            bool Inside(TileKey k) => k.Row >= 0 && k.Row < newRows && k.Column >= 0 && k.Column < newColumns;
            this.Registrations = this.Registrations
                .Copy(r => true, rowShift, columnShift)
                .Copy(r => Inside(r.ReferenceTile) && Inside(r.Tile), 0, 0);
        }

        /// <summary>
        /// Moves the tile whose image is <paramref name="oldFilename"/> from the old to the new cell
        /// and names its image <paramref name="newFilename"/>. A tile in the new cell takes the old
        /// cell. Moved tiles are shifted by whole grid steps and lose their registrations.
        /// Nothing happens when the old cell holds no tile or a tile with another image.
        /// </summary>
        public void MoveTile(int oldRow, int oldColumn, string oldFilename, int newRow, int newColumn, string newFilename)
        {
            Tile moved = this.TileSet.HasTile(oldRow, oldColumn) ? this.TileSet.GetTile(oldRow, oldColumn) : null;
            if (moved == null || !string.Equals(Path.GetFileName(moved.ImageFileName), Path.GetFileName(oldFilename), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Tile displaced = this.TileSet.HasTile(newRow, newColumn) ? this.TileSet.GetTile(newRow, newColumn) : null;
            this.Registrations.RemoveAll(new TileKey(oldRow, oldColumn));
            this.Registrations.RemoveAll(new TileKey(newRow, newColumn));
            this.TileSet.Tiles.Clear(oldRow, oldColumn);

            this.Shift(moved, newRow, newColumn);
            moved.ImageFileName = newFilename;
            string folder = this.TileSet.TileImageFolder ?? Path.GetDirectoryName(moved.ImageFileFullPath ?? string.Empty);
            moved.ImageFileFullPath = newFilename == null ? null : Path.Combine(folder ?? string.Empty, newFilename);
            this.TileSet.Tiles.Add(moved);

            if (displaced != null)
            {
                this.Shift(displaced, oldRow, oldColumn);
                this.TileSet.Tiles.Add(displaced);
            }
        }

        /// <summary>
        /// The store holds no unmanaged resources; this does nothing.
        /// </summary>
        public void Dispose()
        {
        }

        private void Shift(Tile tile, int row, int column)
        {
            Size size = this.TileSet.TileSize;
            float stepX = (float)(size.Width * (1 - this.TileSet.OverlapX));
            float stepY = (float)(size.Height * (1 - this.TileSet.OverlapY));
            tile.Position = new PointF(
                tile.Position.X + ((column - tile.Column) * stepX),
                tile.Position.Y + ((row - tile.Row) * stepY));
            tile.Row = row;
            tile.Column = column;
        }
    }
}
