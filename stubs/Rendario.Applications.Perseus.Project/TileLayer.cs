// Stand-in for the host application's tile layer (Rendario.Applications.Perseus.Project).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.TilingMath;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A grid of tiles acquired on the stage, with the images the host recorded for each tile.
    /// </summary>
    public class TileLayer : ILayer
    {
        private int referencePlane;
        private int referenceChannelIndex;

        /// <summary>
        /// Creates a layer of columns × rows empty tiles with one channel, 10 % overlap,
        /// 1000 × 1000 pixel tiles of 100 µm and its centre at the stage origin.
        /// </summary>
        public TileLayer(string displayName, uint columns, uint rows)
        {
            this.Guid = Guid.NewGuid();
            this.DisplayName = displayName;
            this.Columns = columns;
            this.Rows = rows;
            this.Tiles = new TileDataGrid(this, (int)columns, (int)rows);
            this.TimeFrames = 1;
            this.Planes = 1;
            this.OverlapHorizontal = new Percentage(10);
            this.OverlapVertical = new Percentage(10);
            this.ScanResolution = new System.Drawing.Size(1000, 1000);
            this.TileHfw = new Length(100e-6);
            this.TileVfw = new Length(100e-6);
            this.Origin = Position.Empty;
            this.StagePosition = Position.Empty;
            this.LayerRotation = Angle.Empty;
            this.ChannelDefinitions = new List<ChannelDefinition> { new ChannelDefinition { DisplayName = "Channel 1" } };
            this.ChannelGroups = new List<ChannelGroup>();
            this.TransformHistory = new TransformHistory();
            this.Visible = true;
        }

        /// <summary>
        /// Raised after an image of a tile was recorded (sender: the layer).
        /// </summary>
        public event EventHandler<TileImageChangedEventArgs> TileImageChanged;

        /// <summary>
        /// Raised before the layer's images are cleared (sender: the layer).
        /// </summary>
        public event EventHandler<TileLayerResetEventArgs> LayerIsToReset;

        /// <summary>
        /// Raised when ReferencePlane changes (sender: the layer).
        /// </summary>
        public event EventHandler ReferencePlaneChanged;

        /// <summary>
        /// Raised when ReferenceChannelIndex changes (sender: the layer).
        /// </summary>
        public event EventHandler ReferenceChannelChanged;

        /// <summary>
        /// Gets the layer's unique id.
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// Gets or sets the name shown to the user.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets the tiles, indexed [column, row] and enumerated row by row.
        /// </summary>
        public TileDataGrid Tiles { get; private set; }

        /// <summary>
        /// Gets the number of rows of the grid.
        /// </summary>
        public uint Rows { get; private set; }

        /// <summary>
        /// Gets the number of columns of the grid.
        /// </summary>
        public uint Columns { get; private set; }

        /// <summary>
        /// Gets or sets the plane used for registration (negative when unset); raises ReferencePlaneChanged on change.
        /// </summary>
        public int ReferencePlane
        {
            get
            {
                return this.referencePlane;
            }

            set
            {
                if (this.referencePlane != value)
                {
                    this.referencePlane = value;
                    this.ReferencePlaneChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets the channel used for registration; raises ReferenceChannelChanged on change.
        /// </summary>
        public int ReferenceChannelIndex
        {
            get
            {
                return this.referenceChannelIndex;
            }

            set
            {
                if (this.referenceChannelIndex != value)
                {
                    this.referenceChannelIndex = value;
                    this.ReferenceChannelChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of time frames.
        /// </summary>
        public int TimeFrames { get; set; }

        /// <summary>
        /// Gets or sets the index of the first plane.
        /// </summary>
        public int FirstPlaneIndex { get; set; }

        /// <summary>
        /// Gets or sets the number of planes.
        /// </summary>
        public int Planes { get; set; }

        /// <summary>
        /// Gets or sets the horizontal overlap of neighbouring tiles, in percent.
        /// </summary>
        public Percentage OverlapHorizontal { get; set; }

        /// <summary>
        /// Gets or sets the vertical overlap of neighbouring tiles, in percent.
        /// </summary>
        public Percentage OverlapVertical { get; set; }

        /// <summary>
        /// Gets or sets the layer whose registration this layer uses, or null for its own.
        /// </summary>
        public Guid? RegistrationOverrideLayer { get; set; }

        /// <summary>
        /// Gets or sets the size of a tile image in pixels.
        /// </summary>
        public System.Drawing.Size ScanResolution { get; set; }

        /// <summary>
        /// Gets the layer's channels.
        /// </summary>
        public IList<ChannelDefinition> ChannelDefinitions { get; }

        /// <summary>
        /// Gets the layer's channel groups.
        /// </summary>
        public IList<ChannelGroup> ChannelGroups { get; }

        /// <summary>
        /// Gets whether any tile has an acquired image.
        /// </summary>
        public bool HasAcquiredTiles
        {
            get { return this.Tiles.Any(tile => tile.Acquired); }
        }

        /// <summary>
        /// Gets or sets whether the tiles' registration state takes failed registrations into account.
        /// </summary>
        public bool IsUsingFailedRegistrations { get; set; }

        /// <summary>
        /// Gets or sets the stage position of the centre of the whole layer.
        /// </summary>
        public Position Origin { get; set; }

        /// <summary>
        /// Gets or sets the stage position of the layer.
        /// </summary>
        public Position StagePosition { get; set; }

        /// <summary>
        /// Gets or sets the horizontal field width of one tile.
        /// </summary>
        public Length TileHfw { get; set; }

        /// <summary>
        /// Gets or sets the vertical field width of one tile.
        /// </summary>
        public Length TileVfw { get; set; }

        /// <summary>
        /// Gets the horizontal field width of the whole layer: one tile plus a step of tile width × (1 − overlap) per further column.
        /// </summary>
        public Length TotalHfw
        {
            get { return new Length(this.TileHfw.Value * (1 + ((this.Columns - 1.0) * (1 - (this.OverlapHorizontal.RawValue / 100))))); }
        }

        /// <summary>
        /// Gets the vertical field width of the whole layer: one tile plus a step of tile height × (1 − overlap) per further row.
        /// </summary>
        public Length TotalVfw
        {
            get { return new Length(this.TileVfw.Value * (1 + ((this.Rows - 1.0) * (1 - (this.OverlapVertical.RawValue / 100))))); }
        }

        /// <summary>
        /// Gets the width of one pixel on the stage.
        /// </summary>
        public Length PixelSize
        {
            get { return new Length(this.TileHfw.Value / this.ScanResolution.Width); }
        }

        /// <summary>
        /// Gets or sets the layer's rotation on the stage (none to begin with).
        /// </summary>
        public Angle LayerRotation { get; set; }

        /// <summary>
        /// Gets or sets whether the layer is drawn with additive opacity.
        /// </summary>
        public bool AdditiveOpacity { get; set; }

        /// <summary>
        /// Gets the transforms applied to the layer.
        /// </summary>
        public TransformHistory TransformHistory { get; }

        /// <summary>
        /// Gets or sets whether the layer is shown.
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// Gets or sets how long the acquisition took, or null when unknown.
        /// </summary>
        public TimeSpan? ElapsedAcquisitionTime { get; set; }

        /// <summary>
        /// Returns the folder of the layer's tile images in the project folder.
        /// </summary>
        public string GetTilesLocation(string project)
        {
            return Path.Combine(project, "Tiles", this.Guid.ToString());
        }

        /// <summary>
        /// Returns the folder of the layer's stitching metadata in the project folder.
        /// </summary>
        public string GetTilesStitchingMetaDataLocation(string project)
        {
            return Path.Combine(project, "Metadata", this.Guid.ToString(), "Stitching");
        }

        /// <summary>
        /// Returns the stage geometry of the tiles from the layer's origin, tile size, overlaps and rotation.
        /// </summary>
        public StagePositioning GetCurrentStagePositioning()
        {
            return new StagePositioning(
                this.Origin,
                this.TileHfw,
                this.TileVfw,
                this.OverlapHorizontal.RawValue / 100,
                this.OverlapVertical.RawValue / 100,
                this.Rows,
                this.Columns,
                this.LayerRotation?.GetValue(AngleUnit.Degrees) ?? 0.0);
        }

        /// <summary>
        /// Returns the number of tiles with an acquired image.
        /// </summary>
        public int CountVisibleAcquiredTiles()
        {
            return this.Tiles.Count(tile => tile.Acquired);
        }

        /// <summary>
        /// Records an arrived tile image (file name relative to GetTilesLocation), marks the tile
        /// acquired and raises TileImageChanged, as the host does when an image arrives.
        /// </summary>
        public void SetTileImage(int column, int row, int channel, int plane, int timeFrame, string filename)
        {
            TileData tile = this.Tiles[column, row];
            tile.SetImageFilename(channel, plane, timeFrame, filename);
            tile.Acquired = true;

            this.TileImageChanged?.Invoke(this, new TileImageChangedEventArgs
            {
                Column = column,
                Row = row,
                Channel = channel,
                Plane = plane,
                TimeFrame = timeFrame,
                NewFilename = filename,
                NewSubRect = System.Drawing.Rectangle.Empty
            });
        }

        /// <summary>
        /// Grows the grid to columns x rows, adding the new columns on the left (else right) and the new rows
        /// at the top (else bottom); each tile keeps its images and state in its shifted cell, as the host
        /// does before it raises TileLayerResized.
        /// </summary>
        public void Resize(uint columns, uint rows, bool left, bool up)
        {
            TileDataGrid oldTiles = this.Tiles;
            int columnShift = left ? (int)(columns - this.Columns) : 0;
            int rowShift = up ? (int)(rows - this.Rows) : 0;
            this.Columns = columns;
            this.Rows = rows;
            this.Tiles = new TileDataGrid(this, (int)columns, (int)rows);
            foreach (TileData oldTile in oldTiles)
            {
                TileData tile = this.Tiles[oldTile.Column + columnShift, oldTile.Row + rowShift];
                tile.Acquired = oldTile.Acquired;
                tile.Queued = oldTile.Queued;
                tile.InProgress = oldTile.InProgress;
                tile.RegistrationDetails = oldTile.RegistrationDetails;
                for (int channel = 0; channel < this.ChannelDefinitions.Count; channel++)
                {
                    for (int plane = this.FirstPlaneIndex; plane < this.FirstPlaneIndex + this.Planes; plane++)
                    {
                        for (int timeFrame = 0; timeFrame < this.TimeFrames; timeFrame++)
                        {
                            string filename = oldTile.GetImageFilename(channel, plane, timeFrame);
                            if (filename != null)
                            {
                                tile.SetImageFilename(channel, plane, timeFrame, filename);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises LayerIsToReset, then forgets every tile's images and acquisition state, as the host does before re-acquiring a layer.
        /// </summary>
        public void Reset()
        {
            this.LayerIsToReset?.Invoke(this, new TileLayerResetEventArgs());

            foreach (TileData tile in this.Tiles)
            {
                tile.ClearImageFilenames();
                tile.Acquired = false;
                tile.Queued = false;
                tile.InProgress = false;
            }
        }
    }

    /// <summary>
    /// The tiles of a tile layer, indexed [column, row] and enumerated row by row.
    /// </summary>
    public class TileDataGrid : IEnumerable<TileData>
    {
        private readonly TileData[,] tiles;

        /// <summary>
        /// Creates a tile for every cell of the grid.
        /// </summary>
        internal TileDataGrid(TileLayer tileLayer, int columns, int rows)
        {
            this.tiles = new TileData[columns, rows];
            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    this.tiles[column, row] = new TileData(tileLayer, column, row);
                }
            }
        }

        /// <summary>
        /// Gets the tile at the column and row.
        /// </summary>
        public TileData this[int column, int row]
        {
            get { return this.tiles[column, row]; }
        }

        /// <summary>
        /// Enumerates the tiles row by row, each row from the first column.
        /// </summary>
        public IEnumerator<TileData> GetEnumerator()
        {
            for (int row = 0; row < this.tiles.GetLength(1); row++)
            {
                for (int column = 0; column < this.tiles.GetLength(0); column++)
                {
                    yield return this.tiles[column, row];
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
