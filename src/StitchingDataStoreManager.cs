namespace Rendario.Applications.Perseus.StitchManager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;
    using Rendario.Stitching.Algorithms.Positioning;
    using Rendario.Stitching.ServiceClient;
    using Rendario.Stitching.Types;
    using Maps.Common.Utils;
    using Microsoft.Extensions.Logging.Abstractions;
    using MapsColor = System.Windows.Media.Color;
    using Color = System.Drawing.Color;
    using Rendario.Common.Cache;

    /// <summary>
    /// Manages reading and writing StitchingDataStore objects to disk
    /// </summary>
    public class StitchingDataStoreManager : IDisposable
    {
        /// <summary>
        /// Cache of StitchingDataStore objects which are read from disk
        /// </summary>
        private readonly ItemCountCache<StitchingDataStore> dataStoreCache = new ItemCountCache<StitchingDataStore>(10);

        /// <summary>
        /// Guards the cache only; file reads and writes happen under it but each store is edited
        /// under its own SyncObject. Upgradeable read lets one caller check the cache and then take
        /// the write lock without releasing; only one thread may hold upgradeable mode at a time,
        /// so lookups run one after another.
        /// </summary>
        private readonly ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Name of the registration (stitching) data file to be stored with TileLayers 
        /// </summary>
        public static readonly string RegistrationDataFilename = "StitchingData.xml";

        /// <summary>
        /// The empty color.
        /// </summary>
        private static readonly System.Windows.Media.Color emptyColor = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);

        /// <summary>
        /// checks if the object has been disposed
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Reads stitching data for the given tile layer from disk
        /// </summary>
        /// <param name="tileLayer">The tile layer to read data for</param>
        /// <param name="projectLocation">The project location.</param>
        /// <param name="createIfNotPresent">A value indicating whether to create stitch data if not present</param>
        /// <returns>
        /// The tile set stiched for the given tile layer
        /// </returns>
        public StitchingDataStore GetStitchData(TileLayer tileLayer, string projectLocation, bool createIfNotPresent)
        {
            // Stays null when nothing is cached, no file exists and createIfNotPresent is false;
            // callers must handle a null result.
            StitchingDataStore stitchingDataStore = null;
            var tileSetFilename = GetRegistrationDataFilename(tileLayer, projectLocation);

            // The load, the grid-size check and the creation all run under one upgradeable lock,
            // so two callers cannot both load or create the same file and add it twice.
            this.cacheLock.EnterUpgradeableReadLock();
            // Check if the stitch data is already cached:
            try
            {
                // The cache key is the full file path, so two layers share an entry only if they
                // resolve to the same metadata folder.
                if (this.dataStoreCache.IsCached(tileSetFilename))
                {
                    stitchingDataStore = this.dataStoreCache.Get(tileSetFilename).Resource;
                }
                else if (File.Exists(tileSetFilename))
                {
                    // if the stitch data exists, attempt to load it
                    stitchingDataStore = LoadStitchData(tileSetFilename, tileLayer, projectLocation);

                    // Cache it for speeds
                    this.cacheLock.EnterWriteLock();
                    try
                    {
                        this.dataStoreCache.Add(tileSetFilename, stitchingDataStore);
                    }
                    finally
                    {
                        this.cacheLock.ExitWriteLock();
                    }
                }

                // If we found a stitch data file, but it is referencing a different number of tiles, we'll remove it..
                if (stitchingDataStore != null)
                {
                    // Data saved for a different grid shape is thrown away, both on disk and in
                    // the cache, rather than adapted; a 3x4 file read for a 4x4 layer is deleted
                    // and rebuilt empty.
                    if (stitchingDataStore.TileSet.Rows != tileLayer.Rows
                        || stitchingDataStore.TileSet.Columns != tileLayer.Columns)
                    {
                        if (File.Exists(tileSetFilename))
                        {
                            File.Delete(tileSetFilename);
                        }

                        if (this.dataStoreCache.IsCached(tileSetFilename))
                        {
                            this.cacheLock.EnterWriteLock();
                            try
                            {
                                this.dataStoreCache.Remove(tileSetFilename);
                            }
                            finally
                            {
                                this.cacheLock.ExitWriteLock();
                            }
                        }

                        // clear this out so that it gets regenerated below
                        stitchingDataStore = null;
                    }
                }

                // If there is no stitched data we can generate it..
                if (stitchingDataStore == null && createIfNotPresent)
                {
                    // Otherwise, generate a tile set from our current tile list
                    var tileset = GenerateTileSet(tileLayer, projectLocation);
                    // A newly generated store lives only in the cache until something calls
                    // SaveStitchData; nothing is written to disk here.
                    stitchingDataStore = new StitchingDataStore(tileset);
                    this.cacheLock.EnterWriteLock();
                    try
                    {
                        this.dataStoreCache.Add(tileSetFilename, stitchingDataStore);
                    }
                    finally
                    {
                        this.cacheLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.cacheLock.ExitUpgradeableReadLock();
            }

            return stitchingDataStore;
        }

        /// <summary>
        /// Gets the registration data filename.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="projectLocation">The project location.</param>
        /// <returns>The registration data file name.</returns>
        private static string GetRegistrationDataFilename(TileLayer tileLayer, string projectLocation)
        {
            return Path.Combine(tileLayer.GetTilesStitchingMetaDataLocation(projectLocation), RegistrationDataFilename);
        }

        /// <summary>
        /// Adds tile to (potentially uncreated) stitch data
        /// </summary>
        /// <param name="tileData">The tile to add to the stitch data</param>
        /// <param name="projectLocation">The project folder location</param>
        /// <param name="channel">
        /// The channel for the tile
        /// </param>
        /// <param name="plane">
        /// The plane for the tile.
        /// </param>
        /// <param name="timeFrame">
        /// The time frame for the tile.
        /// </param>
        public void AddOrUpdateTile(TileData tileData, string projectLocation, int channel, int plane, int timeFrame)
        {
            var stitchingDataStore = this.GetStitchData(tileData.TileLayer, projectLocation, true);

            // Edits to a tile set go through the store's SyncObject, the same object
            // SaveStitchData locks, so a save never serializes a half-updated set.
            lock (stitchingDataStore.SyncObject)
            {
                AddOrUpdateTile(stitchingDataStore.TileSet, tileData, projectLocation, channel, plane, timeFrame);
            }
        }

        /// <summary>
        /// Adds or updates Tile to a TileSet
        /// </summary>
        /// <param name="tileSet">
        /// The tile set on which to modify the tile
        /// </param>
        /// <param name="tileData">
        /// The tile to add or update
        /// </param>
        /// <param name="projectLocation">
        /// The project folder location
        /// </param>
        /// <param name="channel">
        /// The channel for the tile
        /// </param>
        /// <param name="plane">
        /// The plane for the tile.
        /// </param>
        /// <param name="timeFrame">
        /// The time frame for the tile.
        /// </param>
        public static void AddOrUpdateTile(TileSet tileSet, TileData tileData, string projectLocation, int channel, int plane, int timeFrame)
        {
            var tileLayer = tileData.TileLayer;
            var tilesLocation = tileLayer.GetTilesLocation(projectLocation);

            var fullImageFilename = tileData.GetImageFilename(channel, plane, timeFrame);
            // A tile with no image for this channel, plane and time frame is skipped and leaves
            // the tile set unchanged.
            if (fullImageFilename == null)
            {
                return;
            }

            var imagePath = Path.Combine(tilesLocation, fullImageFilename);
            // Adding or updating a tile recalculates only that tile's initial position, not its
            // neighbours'.
            var stitchedTile = tileSet.AddOrUpdateTile(tileData.Row, tileData.Column, new System.Drawing.Size(tileLayer.ScanResolution.Width, tileLayer.ScanResolution.Height), fullImageFilename, imagePath);
            var positioner = new InitialPositionCalculator(tileSet, NullLogger<InitialPositionCalculator>.Instance);
            positioner.CalculateTilePosition(stitchedTile);
        }

        /// <summary>
        /// Resizing the tile set movements and rows and columns, else set movements to zero and positions for tiles to zero then shifting them to have positive values in respect to x and y values.
        /// Handle case where the tile layer has already resized, but we need to resize the stitch data
        /// </summary>
        /// <param name="tileLayer">
        /// The layer containing the Tiles to be stitched
        /// </param>
        /// <param name="left">A value indicating whether a column was added to the left or right</param>
        /// <param name="up">A value indicating whether a row was added to the bottom or top</param>
        /// <param name="projectLocation">The location of the project</param>
        /// <param name="oldRows">The old row count</param>
        /// <param name="oldColumns">The old column count</param>
        public void ResizeStitchData(TileLayer tileLayer, bool left, bool up, string projectLocation, int oldRows, int oldColumns)
        {
            // Unlike GetStitchData this never creates data: with nothing cached and no file, the
            // resize does nothing.
            StitchingDataStore stitchingDataStore = null;

            var tileSetFilename = GetRegistrationDataFilename(tileLayer, projectLocation);

            this.cacheLock.EnterUpgradeableReadLock();
            try
            {
                // Check if the stitch data is already cached:
                if (this.dataStoreCache.IsCached(tileSetFilename))
                {
                    stitchingDataStore = this.dataStoreCache.Get(tileSetFilename).Resource;
                }
                else if (File.Exists(tileSetFilename))
                {
                    // if the stitch data exists, attempt to load it
                    stitchingDataStore = LoadStitchData(tileSetFilename, tileLayer, projectLocation);

                    // Cache it for speeds
                    this.cacheLock.EnterWriteLock();
                    try
                    {
                        this.dataStoreCache.Add(tileSetFilename, stitchingDataStore);
                    }
                    finally
                    {
                        this.cacheLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.cacheLock.ExitUpgradeableReadLock();
            }

            // The cache lock is released before this point; concurrent edits to the same store are
            // kept apart only by SyncObject.
            if (stitchingDataStore != null)
            {
                lock (stitchingDataStore.SyncObject)
                {
                    // Take center of bounds before the addition and add the remainder half to top, side, or both of added tiles for x and y axis
                    stitchingDataStore.Resize(
                        oldRows,
                        oldColumns,
                        (int)tileLayer.Rows,
                        (int)tileLayer.Columns,
                        left,
                        up);

                    // Every position is recalculated after the resize because the added rows or
                    // columns shift the whole grid.
                    var positioner = new InitialPositionCalculator(stitchingDataStore.TileSet, NullLogger<InitialPositionCalculator>.Instance);
                    positioner.CalculateAllPositions();

                    this.SaveStitchData(tileLayer, projectLocation, stitchingDataStore);
                }
            }
        }

        /// <summary>
        /// Move tile in StitchingDataStore object, and the listed movements if the tile was originally placed we also move the tile's position by degrees steps according to the shifts
        /// </summary>
        /// <param name="tileLayer">
        /// The layer containing the Tiles to be stitched
        /// </param>
        /// <param name="projectLocation">The location of the project folder</param>
        /// <param name="oldRow">The old row for the tile</param>
        /// <param name="oldColumn">The old column for the tile</param>
        /// <param name="oldFilename">The old file name of the tile image</param>
        /// <param name="newRow">The new row for the tile</param>
        /// <param name="newColumn">The new column for the tile</param>
        /// <param name="newFilename">The new file name for the tile image</param>
        public void MoveTileInStitchData(TileLayer tileLayer, string projectLocation, int oldRow, int oldColumn, string oldFilename, int newRow, int newColumn, string newFilename)
        {
            StitchingDataStore stitchingDataStore = null;

            var tileSetFilename = GetRegistrationDataFilename(tileLayer, projectLocation);

            this.cacheLock.EnterUpgradeableReadLock();
            try
            {
                // Check if the stitch data is already cached:
                if (this.dataStoreCache.IsCached(tileSetFilename))
                {
                    stitchingDataStore = this.dataStoreCache.Get(tileSetFilename).Resource;
                }
                else if (File.Exists(tileSetFilename))
                {
                    // if the stitch data exists, attempt to load it
                    stitchingDataStore = LoadStitchData(tileSetFilename, tileLayer, projectLocation);

                    // Cache it for speeds
                    this.cacheLock.EnterWriteLock();
                    try
                    {
                        this.dataStoreCache.Add(tileSetFilename, stitchingDataStore);
                    }
                    finally
                    {
                        this.cacheLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.cacheLock.ExitUpgradeableReadLock();
            }

            // The move is applied to the cached object only and is not saved here, unlike resize
            // and finalize.
            if (stitchingDataStore != null)
            {
                lock (stitchingDataStore.SyncObject)
                {
                    stitchingDataStore.MoveTile(oldRow, oldColumn, oldFilename, newRow, newColumn, newFilename);

                    // After the move the old cell may hold another tile, whose initial position is
                    // recalculated; an empty old cell is left as is.
                    if (stitchingDataStore.TileSet.HasTile(oldRow, oldColumn))
                    {
                        // get the tile now at the old location in the tile set
                        var stitchedTile = stitchingDataStore.TileSet.GetTile(oldRow, oldColumn);
                        var positioner = new InitialPositionCalculator(stitchingDataStore.TileSet, NullLogger<InitialPositionCalculator>.Instance);
                        positioner.CalculateTilePosition(stitchedTile);
                    }
                }
            }
        }

        /// <summary>
        /// Finalizes stitch data after resize
        /// </summary>
        /// <param name="tileLayer">
        /// The layer containing the Tiles to be stitched
        /// </param>
        /// <param name="projectLocation">The location of the project folder</param>
        /// <param name="left">
        /// indicates if left area is expanded
        /// </param>
        /// <param name="up">
        /// indicates if the upper area is expanded
        /// </param>
        /// <param name="oldColumns">
        /// The previously number of columns before resize operation
        /// </param>
        /// <param name="oldRows">
        /// The previously number of rows before resize operation
        /// </param>
        public void FinalizeStitchDataResize(TileLayer tileLayer, string projectLocation, bool left, bool up, int oldColumns, int oldRows)
        {
            StitchingDataStore stitchingDataStore = null;

            var tileSetFilename = GetRegistrationDataFilename(tileLayer, projectLocation);

            this.cacheLock.EnterUpgradeableReadLock();
            try
            {
                // Check if the stitch data is already cached:
                if (this.dataStoreCache.IsCached(tileSetFilename))
                {
                    stitchingDataStore = this.dataStoreCache.Get(tileSetFilename).Resource;
                }
                else if (File.Exists(tileSetFilename))
                {
                    // if the stitch data exists, attempt to load it
                    stitchingDataStore = LoadStitchData(tileSetFilename, tileLayer, projectLocation);

                    // Cache it for speeds
                    this.cacheLock.EnterWriteLock();
                    try
                    {
                        this.dataStoreCache.Add(tileSetFilename, stitchingDataStore);
                    }
                    finally
                    {
                        this.cacheLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.cacheLock.ExitUpgradeableReadLock();
            }

            if (stitchingDataStore != null)
            {
                // Reoptimizing covers the blank tiles added by the resize; it runs after
                // ResizeStitchData has already saved the resized grid.
                lock (stitchingDataStore.SyncObject)
                {
                    // re-optomize the movement of the tiles since we now also have blank tiles in place
                    TileOptomizer.Reoptomize(tileLayer, stitchingDataStore, null);

                    this.SaveStitchData(tileLayer, projectLocation, stitchingDataStore);
                }
            }
        }

        /// <summary>
        /// Loads the stitch data of the layer without using cache.
        /// </summary>
        /// <param name="tileLayer">The layer.</param>
        /// <param name="projectLocation">The project location.</param>
        /// <returns>The StitchData.</returns>
        public static StitchingDataStore LoadTileLayerStitchData(TileLayer tileLayer, string projectLocation)
        {
            // Bypasses the cache: the result is a separate object from any cached copy, and a
            // missing file makes FileStream throw.
            var tileSetFilename = GetRegistrationDataFilename(tileLayer, projectLocation);

            return LoadStitchData(tileSetFilename, tileLayer, projectLocation);
        }

        /// <summary>
        /// Loads tile set from file
        /// </summary>
        /// <param name="tileSetFilename">
        /// The file which contains the tile set to load
        /// </param>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="projectLocation">The project location.</param>
        /// <returns>
        /// The loaded StitchingDataStore
        /// </returns>
        private static StitchingDataStore LoadStitchData(string tileSetFilename, TileLayer tileLayer, string projectLocation)
        {
            StitchingDataStore data;
            using (var file = new FileStream(tileSetFilename, FileMode.Open, FileAccess.Read))
            {
                data = DataContractSerializer.Deserialize<StitchingDataStore>(file, null);
            }

            var tileSet = data.TileSet;
            if (tileSet != null)
            {
                // The image folder is set from the current project location after loading, so
                // stored data still works when the project folder moves.
                tileSet.TileImageFolder = tileLayer.GetTilesLocation(projectLocation);
            }

            return data;
        }

        /// <summary>
        /// Delete all stitching data from a tile layer
        /// </summary>
        /// <param name="tileLayer">The tile layer</param>
        /// <param name="projectLocation">The location of the project</param>
        public void DeleteStitchData(TileLayer tileLayer, string projectLocation)
        {
            var tileSetFilename = GetRegistrationDataFilename(tileLayer, projectLocation);
            this.DeleteStitchData(tileSetFilename);
        }

        /// <summary>
        /// Deletes stitch data
        /// </summary>
        /// <param name="tileSetFilename">
        /// Name of the file that contains the tile set
        /// </param>
        private void DeleteStitchData(string tileSetFilename)
        {
            // If the file exists, delete it
            if (File.Exists(tileSetFilename))
            {
                // The file is deleted before the cache entry is removed, and outside the lock, so
                // a reader in between can still get the cached copy.
                File.Delete(tileSetFilename);
            }

            this.cacheLock.EnterUpgradeableReadLock();
            try
            {
                // If the file is cached, remove it from the cache
                if (this.dataStoreCache.IsCached(tileSetFilename))
                {
                    this.cacheLock.EnterWriteLock();
                    try
                    {
                        this.dataStoreCache.Remove(tileSetFilename);
                    }
                    finally
                    {
                        this.cacheLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.cacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// generates an TileSet for a tile layer
        /// </summary>
        /// <param name="tileLayer">TileLayer for which a TileSet is to be generated</param>
        /// <param name="projectLocation">The project folder</param>
        /// <returns>A TileSet generated for the tile layer</returns>
        private static TileSet GenerateTileSet(TileLayer tileLayer, string projectLocation)
        {
            var projectFolder = tileLayer.GetTilesLocation(projectLocation);

            var tileSet = TileSet.CreateEmptyTileSet((int)tileLayer.Rows, (int)tileLayer.Columns, new System.Drawing.Size(tileLayer.ScanResolution.Width, tileLayer.ScanResolution.Height), projectFolder);
            // Overlap raw values are percentages; a horizontal overlap of 10 becomes 0.1.
            tileSet.OverlapX = tileLayer.OverlapHorizontal.RawValue / 100D;
            tileSet.OverlapY = tileLayer.OverlapVertical.RawValue / 100D;

            var positioner = new InitialPositionCalculator(tileSet, NullLogger<InitialPositionCalculator>.Instance);
            positioner.CalculateAllPositions();

            return tileSet;
        }

        /// <summary>
        /// Generate a list of Stitching layers for given TileLayer with TileID for current plane generates default channel parameters
        /// </summary>
        /// <param name="tileLayer">
        /// The tile layer.
        /// </param>
        /// <param name="planeIndex">
        /// The plane index.
        /// </param>
        /// <param name="timeFrame">
        /// The time frame index.
        /// </param>
        /// <param name="tileLayerSelection">Layer selection to limit tiles.</param>
        /// <param name="histogramService">Histogram service to get image's maximum intensity.</param>
        /// <returns>
        /// Return a list of StitchingChannels.
        /// </returns>
        public static List<StitchingChannel> GenerateStitchingChannels(TileLayer tileLayer, int planeIndex, int timeFrame, TileLayerSelection tileLayerSelection, IHistogramService histogramService)
        {
            var stitchingChannels = new List<StitchingChannel>();
            for (var channelIndex = 0; channelIndex < tileLayer.ChannelDefinitions.Count; channelIndex++)
            {
                var stitchingChannel = new StitchingChannel();

                #region TileList

                // Create TileSet
                var coverFilenames = new Stitching.Types.TileSetImageCover();
                // Cover filenames come only from tiles in the selection; a null selection includes
                // every tile.
                foreach (var tile in tileLayer.Tiles)
                {
                    // ignore tiles outside the selection
                    if (tileLayerSelection != null
                        && (tile.Column < tileLayerSelection.MinColumn
                        || tile.Column > tileLayerSelection.MaxColumn
                        || tile.Row < tileLayerSelection.MinRow
                        || tile.Row > tileLayerSelection.MaxRow))
                    {
                        continue;
                    }

                    var coverFilename = tile.GetImageFilename(channelIndex, planeIndex, timeFrame);
                    coverFilenames.Set(new Stitching.Types.TileKey(tile.Row, tile.Column), coverFilename);
                }

                stitchingChannel.TileSetImageCover = coverFilenames;
                #endregion

                // ChannelParameters
                var channelDef = tileLayer.ChannelDefinitions[channelIndex];
                var channelParams = new ChannelParameters
                {
                    Guid = channelDef.Guid,
                    Name = channelDef.DisplayName
                };

                // First throws if the group GUID names no group in ChannelGroups.
                if (channelDef.GroupGuid != Guid.Empty)
                {
                    // Set visibility based on the group too, not just the channel
                    var channelGroup = tileLayer.ChannelGroups.First(g => g.Guid == channelDef.GroupGuid);
                    channelParams.IsVisible = channelDef.IsVisible && channelGroup.IsVisible;

                    foreach (var kvp in channelGroup.MetaData)
                    {
                        // Group metadata keys get the "ChannelGroup/" prefix so they don't clash
                        // with the channel's own keys, which are copied later and overwrite on
                        // equal keys.
                        channelParams.Metadata["ChannelGroup/" + kvp.Key] = kvp.Value;
                    }
                }
                else
                {
                    channelParams.IsVisible = channelDef.IsVisible;
                }

                channelParams.DisplayOrder = channelDef.DisplayOrder;

                channelParams.IsAdditive = channelDef.IsAdditive;
                channelParams.IsInverted = channelDef.InvertIntensity;
                var channelDefIntensityColor = channelDef.IntensityColor;
                // A fully transparent black colour counts as unset and shows as white.
                channelParams.Color = channelDefIntensityColor == emptyColor ? System.Windows.Media.Colors.White : channelDefIntensityColor;
                channelParams.Opacity = channelDef.Opacity;

                // Scale Pixel Values
                var cameraMaxIntensity = histogramService.GetOrCreateHistogram(channelDef.Guid).MaxPixelIntensity;
                // Intensities are normalised to 0..1 against the camera's bit range: a max over
                // 255 means 16-bit, so a user max of 4095 becomes 4095 / 65535, about 0.0625.
                ushort max = cameraMaxIntensity > 255 ? (ushort)65535 : (ushort)255;
                channelParams.PixelMax = (double)channelDef.UserMaxPixelIntensity / max;
                channelParams.PixelMin = (double)channelDef.UserMinPixelIntensity / max;
                channelParams.ComputedPixelMax = (double)histogramService.GetOrCreateHistogram(channelDef.Guid).PixelMax / max;
                channelParams.ComputedPixelMin = (double)histogramService.GetOrCreateHistogram(channelDef.Guid).PixelMin / max;
                channelParams.CameraPixelMax = (double)cameraMaxIntensity / max;
                // CameraScale is kept as the raw maximum, not normalised, unlike the other pixel
                // values.
                channelParams.CameraScale = (double)cameraMaxIntensity;

                channelParams.Gamma = channelDef.Gamma;

                channelParams.ZeroIsTransparent = channelDef.ZeroIsTransparent;

                foreach (var channelColorMap in channelDef.ColorMaps)
                {
                    var colorMap = new Stitching.Types.ColorMap
                    {
                        Color = channelColorMap.Color,
                        IsSolid = channelColorMap.IsSolid,
                        UserMinPixelIntensity = channelColorMap.UserMinPixelIntensity,
                        UserMaxPixelIntensity = channelColorMap.UserMaxPixelIntensity
                    };
                    channelParams.ColorMaps.Add(colorMap);
                }


                foreach (var kvp in channelDef.Metadata)
                {
                    channelParams.Metadata[kvp.Key] = kvp.Value;
                }

                stitchingChannel.ChannelParameters = channelParams;

                stitchingChannels.Add(stitchingChannel);
            }

            return stitchingChannels;
        }

        /// <summary>
        /// Saves stitching data for the give tile layer to a default location
        /// </summary>
        /// <param name="tileLayer">The tile layer to save it in</param>
        /// <param name="projectLocation">The project folder</param>
        /// <param name="data">The data to save</param>
        public void SaveStitchData(TileLayer tileLayer, string projectLocation, StitchingDataStore data)
        {
            SaveStitchData(GetRegistrationDataFilename(tileLayer, projectLocation), data);
        }

        /// <summary>
        /// Saves the tile layer stitch data.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="data">The data.</param>
        /// <param name="projectLocation">Project location (only used to determine the filename of the stitch metadata file</param>
        public static void SaveTileLayerStitchData(TileLayer tileLayer, StitchingDataStore data, string projectLocation)
        {
            SaveStitchData(GetRegistrationDataFilename(tileLayer, projectLocation), data);
        }

        /// <summary>
        /// Saves stitching data to a location
        /// </summary>
        /// <param name="tileSetFilename">
        /// The location to save the data to
        /// </param>
        /// <param name="data">
        /// The data to save
        /// </param>
        private static void SaveStitchData(string tileSetFilename, StitchingDataStore data)
        {
            if (data == null)
            {
                // nothing to do...
                return;
            }

            // Locking the store stops other edits from changing it while it is written;
            // FileMode.Create truncates any existing file.
            lock (data.SyncObject)
            {
                // Creates the metadata folder on first save.
                Directory.CreateDirectory(Path.GetDirectoryName(tileSetFilename));
                using (var file = new FileStream(tileSetFilename, FileMode.Create, FileAccess.Write))
                {
                    DataContractSerializer.Serialize(file, data, false, null);
                }
            }
        }

        #region Dispose

        /// <summary>
        /// Finalizes an instance of the <see cref="StitchingDataStoreManager"/> class.
        /// </summary>
        ~StitchingDataStoreManager()
        {
            // The finalizer passes false so the lock is not touched; by then it may already be
            // finalized.
            this.OnDispose(false);
        }

        /// <summary>
        /// Clean up any resources being used
        /// </summary>
        public void Dispose()
        {
            // The disposed flag makes repeated Dispose calls harmless.
            if (!this.disposed)
            {
                this.OnDispose(true);
                this.disposed = true;
                System.GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Helper method for cleaning up with or without the assumption that Dispose was called explicitly
        /// </summary>
        /// <param name="disposing">Boolean indicating wether Dipose was called</param>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.cacheLock.Dispose();
            }
        }
        #endregion
    }

    /// <summary>
    /// An element to a MemoryLimitedCache which counts the number of items in it
    /// </summary>
    /// <typeparam name="T">The type being cashed</typeparam>
    internal class ItemCountCache<T> : MemoryLimitedCache<T>
        where T : class, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the ItemCountCache class
        /// </summary>
        /// <param name="count">
        /// The maximum number of items to keep in the cache
        /// </param>
        public ItemCountCache(int count)
            : base(count)
        {
        }

        /// <summary>
        /// returns the size of an item is stored in the cache as 1
        /// </summary>
        /// <param name="item">The item whose item is being checked</param>
        /// <returns>The size as the number of items</returns>
        protected override long SizeOf(T item)
        {
            // Each entry counts as 1, so the base memory limit becomes an item limit; the manager
            // keeps at most 10 stores.
            return 1;
        }
    }
}
