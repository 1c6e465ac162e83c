// Stand-in for the host application's tile layer event arguments (Rendario.Applications.Perseus.Project).
using System;
using System.Drawing;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Tells that an image of a tile arrived or changed.
    /// </summary>
    public class TileImageChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the tile's column.
        /// </summary>
        public int Column { get; set; }

        /// <summary>
        /// Gets or sets the tile's row.
        /// </summary>
        public int Row { get; set; }

        /// <summary>
        /// Gets or sets the channel of the image.
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// Gets or sets the plane of the image.
        /// </summary>
        public int Plane { get; set; }

        /// <summary>
        /// Gets or sets the time frame of the image.
        /// </summary>
        public int TimeFrame { get; set; }

        /// <summary>
        /// Gets or sets the image file name, relative to the layer's tile folder.
        /// </summary>
        public string NewFilename { get; set; }

        /// <summary>
        /// Gets or sets the changed part of the image; empty when the whole image changed.
        /// </summary>
        public Rectangle NewSubRect { get; set; }
    }

    /// <summary>
    /// Tells that a tile layer is about to be reset.
    /// </summary>
    public class TileLayerResetEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Tells that an image of a tile moved to another place in the grid.
    /// </summary>
    public class TileMovedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the layer of the tile.
        /// </summary>
        public TileLayer TileLayer { get; set; }

        /// <summary>
        /// Gets or sets the channel of the moved image.
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// Gets or sets the plane of the moved image.
        /// </summary>
        public int Plane { get; set; }

        /// <summary>
        /// Gets or sets the time frame of the moved image.
        /// </summary>
        public int TimeFrame { get; set; }

        /// <summary>
        /// Gets or sets the row before the move.
        /// </summary>
        public int OldRow { get; set; }

        /// <summary>
        /// Gets or sets the column before the move.
        /// </summary>
        public int OldColumn { get; set; }

        /// <summary>
        /// Gets or sets the row after the move.
        /// </summary>
        public int NewRow { get; set; }

        /// <summary>
        /// Gets or sets the column after the move.
        /// </summary>
        public int NewColumn { get; set; }

        /// <summary>
        /// Gets or sets the image file name before the move.
        /// </summary>
        public string OldFilename { get; set; }

        /// <summary>
        /// Gets or sets the image file name after the move.
        /// </summary>
        public string NewFilename { get; set; }
    }

    /// <summary>
    /// Tells that a tile layer's grid was resized.
    /// </summary>
    public class TileLayerResizedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the resized layer.
        /// </summary>
        public TileLayer TileLayer { get; set; }

        /// <summary>
        /// Gets or sets whether columns were added or removed on the left.
        /// </summary>
        public bool Left { get; set; }

        /// <summary>
        /// Gets or sets whether rows were added or removed at the top.
        /// </summary>
        public bool Up { get; set; }

        /// <summary>
        /// Gets or sets the number of rows before the resize.
        /// </summary>
        public uint OldRows { get; set; }

        /// <summary>
        /// Gets or sets the number of columns before the resize.
        /// </summary>
        public uint OldColumns { get; set; }
    }

    /// <summary>
    /// Tells that a resize of a tile layer's grid has finished.
    /// </summary>
    public class TileLayerResizeEventArgs : TileLayerResizedEventArgs
    {
    }
}
