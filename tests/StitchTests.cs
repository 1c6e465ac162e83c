/*
 * Runs the stitch manager end to end inside a PluginFixture host: layers are built and acquired,
 * tiles are registered, a stitch is started, and the outcome is checked through events, the
 * project's layers, host services and files under the fixture's folder. Stitch throws at once for
 * layers it refuses and, with WaitForRegistration, blocks until registration ends; the stitching
 * itself finishes later. Tests therefore wait either for StitchingCompleted through StitchAndWait
 * or, with fixture.WaitUntil, for the manager to go idle and the layer lock to be released. App
 * settings changed through PluginFixture.SetAppSetting are global, so each test resets them to
 * null in a finally block. Helpers at the end build a two-channel layer, standard parameters and
 * the refusal and alignment checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager.Metadata;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Stitching.Types;
using Rendario.Types;
using Xunit;
using PixelFormat = System.Windows.Media.PixelFormat;
using Size = System.Drawing.Size;

namespace StitchManager.Tests
{
    public class StitchTests
    {
        /// <summary>
        /// Shared prefix of the refusal messages for unprepared layers; each check appends its
        /// specific reason.
        /// </summary>
        private const string NotPrepared = "TileLayer is not prepared for stitching. ";

        [Fact]
        public void StitchWithImportAddsAnAlignedPyramidLayerAfterTheTileLayer()
        {
            using (var fixture = new PluginFixture())
            {
                // A 3 by 2 layer at 1 mm, 2 mm, turned by 30°, with two planes, two frames and
                // every tile acquired and registered.
                TileLayer layer = this.AddTwoChannelLayer(fixture, 3, 2, new Position(new Length(1e-3), new Length(2e-3)), 30);
                // Hiding the first channel lets the test confirm that channel visibility carries
                // over to the pyramid.
                layer.ChannelDefinitions[0].IsVisible = false;
                // Another layer already uses the name "Scan.tif", and the pyramid is expected
                // under the name "Scan.tif (2)".
                fixture.Host.AddTileLayer(new TileLayer("Scan.tif", 1, 1));
                var provider = fixture.Host.MetadataService.Providers.OfType<StitchingMetadataProvider>().Single();
                // Metadata stored against the tile layer is expected again under the pyramid's
                // Guid.
                provider.SetMetadata(layer.Guid, new StitchingMetadata { InitialMetadata = { ["Objective"] = "20x" } });
                // Events may be raised from background threads, so they are collected in
                // concurrent queues.
                var states = new ConcurrentQueue<StitchingState>();
                var progress = new ConcurrentQueue<double>();
                var activities = new ConcurrentQueue<string>();
                fixture.StitchManager.StateChanged += (s, e) => states.Enqueue(e.State);
                fixture.StitchManager.ProgressChanged += (s, e) => progress.Enqueue(e.Progress.RawValue);
                fixture.StitchManager.CurrentActivityDescriptionChanged += (s, e) => activities.Enqueue(e.CurrentActivityDescription);

                StitchingParameters parameters = this.Parameters(fixture, layer, ImageFormat.Tiff, "Scan.tif", true);
                // Even with all tiles registered, waiting adds the "Waiting for registration to
                // complete..." activity to the expected sequence.
                parameters.WaitForRegistration = true;
                Assert.Null(this.StitchAndWait(fixture, parameters).Error);

                Assert.Equal(new[] { StitchingState.Initializing, StitchingState.Stitching, StitchingState.Exporting, StitchingState.Finalizing, StitchingState.Ready }, states);
                Assert.Equal(new[] { 0.0, 50, 100 }, progress);
                Assert.Equal(new[] { "Initializing...", "Waiting for registration to complete...", "Stitching...", "Stitched", "Saving...", "Saved", "Finalizing..." }, activities);
                IList<ILayer> layers = fixture.Project.LayerGroups[0].Layers;
                // The pyramid is inserted directly after the tile layer in the first layer group.
                var pyramid = Assert.IsType<ImagePyramidLayer>(layers[layers.IndexOf(layer) + 1]);
                Assert.Equal("Scan.tif (2)", pyramid.DisplayName);
                Assert.Equal((1e-3, 2e-3, 30.0), (pyramid.StagePosition.X.Value, pyramid.StagePosition.Y.Value, pyramid.LayerRotation.GetValue(AngleUnit.Degrees)));
                // Two planes, current plane 1 (the layer's reference plane) and two time frames.
                Assert.Equal((2, 1, 2), (pyramid.NumPlanes, pyramid.CurrentPlane, pyramid.NumTimeFrames));
                ChannelGroup group = Assert.Single(pyramid.ChannelGroups);
                Assert.Equal("Fluor", group.DisplayName);
                // The channel group is copied under a new Guid. The grouped channel points to the
                // copy, and the ungrouped channel keeps Guid.Empty.
                Assert.NotEqual(layer.ChannelGroups[0].Guid, group.Guid);
                Assert.Equal(new[] { Guid.Empty, group.Guid }, pyramid.ChannelDefinitions.Select(c => c.GroupGuid));
                Assert.Equal(new[] { false, true }, pyramid.ChannelDefinitions.Select(c => c.IsVisible));
                // After import, the tile layer is hidden and the pyramid becomes the only
                // selection.
                Assert.False(layer.Visible);
                Assert.Same(pyramid, Assert.Single(fixture.Host.SelectionService.SelectedLayers));
                Assert.Equal("20x", provider.GetMetadata<StitchingMetadata>(pyramid.Guid).InitialMetadata["Objective"]);
                this.AssertAlignedToIdentity(pyramid);
            }
        }

        [Fact]
        public void StitchRefusesLayersThatAreNotPreparedForStitching()
        {
            using (var fixture = new PluginFixture())
            {
                // Each refusal below covers one condition, in the order the manager checks them; a
                // layer without acquired data is refused first.
                var empty = new TileLayer("Empty", 2, 1);
                fixture.Host.AddTileLayer(empty);
                this.AssertRefused(fixture, empty, NotPrepared + "It does not contain any acquired data.");
                TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                // A running acquisition job on the layer blocks stitching until FinishJob is
                // called.
                fixture.Host.AcquisitionJobDirector.StartJob(new AcquisitionJob(layer.Guid));
                this.AssertRefused(fixture, layer, NotPrepared + "Acquisition has not finished yet.");
                fixture.Host.AcquisitionJobDirector.FinishJob();
                TileLayer noPlane = fixture.AddAcquiredLayer(2, 1);
                // A reference plane of -1 counts as not set.
                noPlane.ReferencePlane = -1;
                this.AssertRefused(fixture, noPlane, NotPrepared + "Reference plane has not been set.");
                layer.RegistrationOverrideLayer = Guid.NewGuid();
                this.AssertRefused(fixture, layer, "Attempt to stitch using an overridden registration layer that cannot be found.");
                // A 3 by 1 override layer does not match the 2 by 1 layer being stitched.
                layer.RegistrationOverrideLayer = fixture.AddAcquiredLayer(3, 1).Guid;
                this.AssertRefused(fixture, layer, "Attempt to stitch using an overridden registration layer with different dimensions to the layer being stitched.");
                layer.RegistrationOverrideLayer = null;
                // With the override cleared, the layer's acquired but unregistered tiles lead to
                // the last refusal.
                this.AssertRefused(fixture, layer, NotPrepared + "Some acquired tiles have not been registered yet.");

                // A single unregistered tile passes the checks.
                TileLayer single = fixture.AddAcquiredLayer(1, 1);
                fixture.StitchManager.Stitch(this.Parameters(fixture, single, ImageFormat.Tiff, "One.tif"));
                // Waiting until the manager is idle and the layer is unlocked lets this stitch end
                // before the fixture is disposed.
                fixture.WaitUntil(() => !fixture.StitchManager.IsBusy() && !fixture.Host.LayerLockService.IsLocked(single.Guid));
            }
        }

        /// <summary>
        /// Each row ends the registration wait one way: registration completes, the user cancels,
        /// or the registrar fails; the second value is the expected Stitch error, or null for none.
        /// </summary>
        [Theory]
        [InlineData("done", null)]
        [InlineData("cancel", "User canceled while waiting for registration to complete.")]
        [InlineData("registrar failed", NotPrepared + "Some acquired tiles have not been registered yet.")]
        public void StitchWaitsForRegistrationUntilItIsDoneCancelledOrTheRegistrarFails(string ending, string error)
        {
            using (var fixture = new PluginFixture())
            using (var release = new ManualResetEvent(false))
            using (var waiting = new ManualResetEvent(false))
            {
                TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                string location = fixture.Project.FileSystemLocation;
                // The store is created if needed, and its SyncObject is the lock the holder task
                // takes.
                object store = fixture.StitchManager.GetStitchingDataStore(layer, location, true).SyncObject;

                // Holding the layer's data store keeps the registrar's first job from ending.
                var holder = Task.Factory.StartNew(() => { lock (store) { waiting.Set(); release.WaitOne(); } }, TaskCreationOptions.LongRunning);
                try
                {
                    // Once the holder owns the lock, the same event is reset so it can signal the
                    // waiting activity later.
                    waiting.WaitOne();
                    waiting.Reset();
                    if (ending == "registrar failed")
                    {
                        // With no retries and the first tile's image deleted, registering that
                        // tile fails once the store is released.
                        PluginFixture.SetAppSetting("TileRegistrar.RetryCount", "0");
                        File.Delete(this.TileImage(fixture, layer, 0));
                    }

                    fixture.QueueAll(layer);

                    // Signals when Stitch reports that it has begun waiting for registration.
                    fixture.StitchManager.CurrentActivityDescriptionChanged += (s, e) =>
                    {
                        if (e.CurrentActivityDescription == "Waiting for registration to complete...")
                        {
                            waiting.Set();
                        }
                    };
                    StitchingParameters parameters = this.Parameters(fixture, layer, ImageFormat.Tiff, "Scan.tif");
                    parameters.WaitForRegistration = true;
                    // Stitch blocks while it waits, so it runs on its own task.
                    Task stitch = Task.Run(() => fixture.StitchManager.Stitch(parameters));
                    Assert.True(waiting.WaitOne(TimeSpan.FromSeconds(10)));
                    // After 200 ms the stitch must still be blocked, because registration cannot
                    // finish while the store is held.
                    Assert.False(stitch.Wait(200));
                    if (ending == "cancel")
                    {
                        // Cancelling before the release makes the wait end with the cancellation
                        // message instead of a completed registration.
                        fixture.StitchManager.Cancel();
                    }

                    // Releasing the store lets the registrar's job end: the stitch then continues,
                    // reports the cancellation or fails on the missing tile.
                    release.Set();
                    // Waiting on a continuation avoids Wait throwing for a faulted task; the
                    // failure is read afterwards from the AggregateException's inner exception.
                    Assert.True(stitch.ContinueWith(t => { }).Wait(TimeSpan.FromSeconds(10)));
                    Assert.Equal(error, stitch.Exception?.InnerException.Message);
                    // When the registrar fails the stitch never proceeds, so only the other
                    // endings wait for Ready.
                    fixture.WaitUntil(() => ending == "registrar failed" || fixture.StitchManager.State == StitchingState.Ready);
                }
                finally
                {
                    // Releasing again covers an assertion that failed before the earlier release,
                    // so the holder task can end and be awaited.
                    release.Set();
                    holder.Wait();
                    PluginFixture.SetAppSetting("TileRegistrar.RetryCount", null);
                }
            }
        }

        /// <summary>
        /// Each row gives the format, target, flattening, plane and frame, and the expected file
        /// names under Out, separated by '|'. Unflattened TIFF and Raw write the ungrouped channel
        /// and the "Fluor" group to separate files, with "GFP/RFP" written as "GFP_RFP". Pyramid
        /// writes one entry per frame, plane and channel, and -1 keeps all of them. With both plane
        /// 1 and frame 1 fixed, the single output is numbered T0_Z0.
        /// </summary>
        [Theory]
        [InlineData(ImageFormat.Tiff, "scan.tif", false, -1, -1, "scan_Channel 1.tif|scan_Fluor_GFP_RFP.tif")]
        [InlineData(ImageFormat.Tiff, "scan.ome.tif", false, -1, -1, "scan.ome.tif")]
        [InlineData(ImageFormat.Tiff, "scan.tif", true, -1, -1, "scan.tif")]
        [InlineData(ImageFormat.Raw, "scan.raw", false, -1, -1, "scan_0.raw|scan_Fluor_1.raw")]
        [InlineData(ImageFormat.Pyramid, "scan", false, -1, -1, @"scan\T0_Z0_C0|scan\T0_Z0_C1|scan\T0_Z1_C0|scan\T0_Z1_C1|scan\T1_Z0_C0|scan\T1_Z0_C1|scan\T1_Z1_C0|scan\T1_Z1_C1")]
        [InlineData(ImageFormat.Pyramid, "scan", false, 1, -1, @"scan\T0_Z1_C0|scan\T0_Z1_C1|scan\T1_Z1_C0|scan\T1_Z1_C1")]
        [InlineData(ImageFormat.Pyramid, "scan", false, 1, 1, @"scan\T0_Z0_C0|scan\T0_Z0_C1")]
        public void StitchNamesTheTargetFilesByFormat(ImageFormat format, string target, bool flattened, int plane, int frame, string expected)
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = this.AddTwoChannelLayer(fixture, 2, 1, Position.Empty, 0);
                StitchingParameters parameters = this.Parameters(fixture, layer, format, target);
                (parameters.Flattened, parameters.PlaneIndex, parameters.TimeFrame) = (flattened, plane, frame);

                StitchingCompletedEventArgs completed = this.StitchAndWait(fixture, parameters);

                // A successful stitch has no error and no result, and it echoes the target
                // filename.
                Assert.Equal((null, null, parameters.TargetFilename), (completed.Error, completed.Result, completed.TargetFilename));
                string[] names = expected.Split('|').Select(n => Path.Combine(fixture.Folder, "Out", n)).OrderBy(n => n).ToArray();
                // Both lists are sorted, because the order of the written files is not part of the
                // check.
                Assert.Equal(names, fixture.Host.ServicesManager.LastStitchedImage.TargetFilenames.OrderBy(n => n));
                // Image copies are recorded with the metadata service only for TIFF output; the
                // other formats expect none.
                Assert.Equal(format == ImageFormat.Tiff ? names : new string[0], fixture.Host.MetadataService.ImageCopies.Select(c => c.TargetFile).OrderBy(n => n));
            }
        }

        [Fact]
        public void StitchOfASelectionPlacesTheLayerAtTheRotatedCentreOfTheSelection()
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(3, 2);
                layer.Origin = new Position(new Length(1e-3), new Length(2e-3));
                layer.LayerRotation = new Angle(90);
                fixture.RegisterAll(layer);
                StitchingParameters parameters = this.Parameters(fixture, layer, ImageFormat.Tiff, "Part.tif", true);
                // The selection is row 1, columns 1 and 2: two tiles side by side.
                parameters.TileLayerSelection = new TileLayerSelection { MinRow = 1, MaxRow = 1, MinColumn = 1, MaxColumn = 2 };

                Assert.Null(this.StitchAndWait(fixture, parameters).Error);

                var pyramid = fixture.Project.AllLayers<ImagePyramidLayer>(false).Single();
                // The two tiles' centre lies 45 µm right of and 45 µm below the layer's centre; turned by 90° it lies 45 µm right and up.
                var expected = new[] { 1.045e-3, 2.045e-3, 190e-6, 100e-6 };
                // The field widths are compared with the selection's size, not the whole layer's.
                var actual = new[] { pyramid.StagePosition.X.Value, pyramid.StagePosition.Y.Value, pyramid.HorizontalFieldWidth.Value, pyramid.VerticalFieldWidth.Value };
                // Rounding to 12 decimals absorbs floating-point error from the rotation.
                Assert.Equal(expected.Select(v => Math.Round(v, 12)), actual.Select(v => Math.Round(v, 12)));
                this.AssertAlignedToIdentity(pyramid);
            }
        }

        [Fact]
        public void StitchOfALayerWithoutRotationIsAlignedAsUnrotatedByThreeOrTwoTiles()
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(3, 2);
                // A null rotation must still produce an identity alignment, both for the full
                // layer and for a two-tile selection.
                layer.LayerRotation = null;
                fixture.RegisterAll(layer);

                Assert.Null(this.StitchAndWait(fixture, this.Parameters(fixture, layer, ImageFormat.Tiff, "All.tif", true)).Error);
                StitchingParameters parameters = this.Parameters(fixture, layer, ImageFormat.Tiff, "Row.tif", true);
                parameters.TileLayerSelection = new TileLayerSelection { MinRow = 1, MaxRow = 1, MinColumn = 1, MaxColumn = 2 };
                Assert.Null(this.StitchAndWait(fixture, parameters).Error);

                // Both imported pyramids, the full one and the single row, must carry the identity
                // alignment.
                Assert.All(fixture.Project.AllLayers<ImagePyramidLayer>(false), this.AssertAlignedToIdentity);
            }
        }

        /// <summary>
        /// True cancels once stitching starts and expects Ready; false deletes a tile image and
        /// expects Error. Neither ending may raise StitchingCompleted.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StitchEndsReadyWithoutCompletionWhenCancelledAndInErrorWhenTheServiceFails(bool cancel)
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                fixture.RegisterAll(layer);
                var states = new ConcurrentQueue<StateChangedEventArgs>();
                bool completed = false;
                fixture.StitchManager.StitchingCompleted += (s, e) => completed = true;
                fixture.StitchManager.StateChanged += (s, e) =>
                {
                    states.Enqueue(e);
                    // Cancelling from the state handler stops the work right after it enters the
                    // Stitching state.
                    if (cancel && e.State == StitchingState.Stitching)
                    {
                        fixture.StitchManager.Cancel();
                    }
                };
                if (!cancel)
                {
                    // The deleted image belongs to column 1 of row 0, which the error message
                    // reports as tile [0,1].
                    File.Delete(this.TileImage(fixture, layer, 1));
                }

                fixture.StitchManager.Stitch(this.Parameters(fixture, layer, ImageFormat.Tiff, "Scan.tif"));
                fixture.WaitUntil(() => !fixture.StitchManager.IsBusy() && !fixture.Host.LayerLockService.IsLocked(layer.Guid));

                StateChangedEventArgs last = states.Last();
                Assert.Equal(new[] { StitchingState.Initializing, StitchingState.Stitching, cancel ? StitchingState.Ready : StitchingState.Error }, states.Select(e => e.State));
                // Only the message's first 59 characters are compared, up to and including the
                // tile reference.
                Assert.Equal(cancel ? null : "Error encountered during stitching: The image of tile [0,1]", last.Exception?.Message.Substring(0, 59));
                Assert.False(completed);
                // No stitched image is recorded by the services manager after a cancellation or a
                // failure.
                Assert.Null(fixture.Host.ServicesManager.LastStitchedImage);
            }
        }

        [Fact]
        public void StitchedSizeAndRecommendedOptionsFollowTheRegisteredTilePositions()
        {
            using (var fixture = new PluginFixture())
            {
                IStitchManager manager = fixture.StitchManager;
                string location = fixture.Project.FileSystemLocation;
                TileLayer layer = fixture.AddAcquiredLayer(3, 2);
                // Before registration no options are recommended; once every tile is registered,
                // both rasterization and registration are.
                Assert.Equal(RecommendedStitchingOptions.NoRecommendation, manager.GetRecommendedStitchingOptions(layer, location));
                fixture.RegisterAll(layer);
                var both = RecommendedStitchingOptions.TileRasterization | RecommendedStitchingOptions.Registration;
                Assert.Equal(both, manager.GetRecommendedStitchingOptions(layer, location));
                Assert.Equal(new Size(2800, 1900), manager.GetStitchedSize(layer, null, false));
                var selection = new TileLayerSelection { MinRow = 0, MaxRow = 0, MinColumn = 1, MaxColumn = 2 };
                // Row 0, columns 1 and 2, of the registered layer stitch to 1900 by 1000 pixels.
                Assert.Equal(new Size(1900, 1000), manager.GetStitchedSize(layer, selection, false));

                // Moving the first tile left widens the full area but not the cropped one.
                Tile moved = manager.GetStitchingDataStore(layer, location, false).TileSet.GetTile(0, 0);
                moved.Position = new System.Drawing.PointF(-600, 0);
                // Moving the tile 600 pixels left widens the full area from 2800 to 3400. With the
                // last argument true the size stays at 2800.
                Assert.Equal(new Size(3400, 1900), manager.GetStitchedSize(layer, null, false));
                Assert.Equal(new Size(2800, 1900), manager.GetStitchedSize(layer, null, true));
                Assert.Equal(both, manager.GetRecommendedStitchingOptions(layer, location));
                moved.Position = new System.Drawing.PointF(-800, 0);
                // A 600-pixel shift still recommends registration, while an 800-pixel shift leaves
                // only rasterization.
                Assert.Equal(RecommendedStitchingOptions.TileRasterization, manager.GetRecommendedStitchingOptions(layer, location));
            }
        }

        [Fact]
        public void TiffIsOfferedOnlyWithinTheConfiguredSizeLimit()
        {
            using (var fixture = new PluginFixture())
            {
                // The default limit lies between these squares: 46340 × 46340 = 2,147,395,600
                // pixels offers TIFF, while 46341 × 46341 = 2,147,488,281 offers only Raw.
                Assert.Equal(new[] { ImageFormat.Tiff, ImageFormat.Raw }, fixture.StitchManager.GetSupportedOutputImageFormats(new Size(46340, 46340), new PixelFormat(8)));
                Assert.Equal(new[] { ImageFormat.Raw }, fixture.StitchManager.GetSupportedOutputImageFormats(new Size(46341, 46341), new PixelFormat(8)));
            }

            try
            {
                // The setting is changed before the second fixture is created and reset in
                // finally, so other tests see the default.
                PluginFixture.SetAppSetting("MaxTiffImageSizeInBytes", "3600000000");
                using (var fixture = new PluginFixture())
                {
                    // At 24 bits, 3 bytes per pixel, 40000 × 30000 × 3 equals the
                    // 3,600,000,000-byte limit exactly and is accepted; one more column goes over
                    // it.
                    Assert.True(fixture.StitchManager.CanStitchToTiff(new Size(40000, 30000), new PixelFormat(24)));
                    Assert.False(fixture.StitchManager.CanStitchToTiff(40001, 30000, 24));
                }
            }
            finally
            {
                PluginFixture.SetAppSetting("MaxTiffImageSizeInBytes", null);
            }
        }

        /// <summary>
        /// Builds a layer with two planes, two time frames and reference plane 1, then adds a
        /// "GFP/RFP" channel in a new "Fluor" group. The new channel follows the layer's existing
        /// ungrouped channel, as the import test's expectations show. Every tile is acquired and
        /// then registered, so the layer is ready to stitch.
        /// </summary>
        private TileLayer AddTwoChannelLayer(PluginFixture fixture, uint columns, uint rows, Position origin, double rotation)
        {
            var layer = new TileLayer("Scan", columns, rows) { Planes = 2, TimeFrames = 2, ReferencePlane = 1, Origin = origin, LayerRotation = new Angle(rotation) };
            var group = new ChannelGroup { DisplayName = "Fluor" };
            layer.ChannelGroups.Add(group);
            layer.ChannelDefinitions.Add(new ChannelDefinition { DisplayName = "GFP/RFP", GroupGuid = group.Guid });
            fixture.Host.AddTileLayer(layer);
            foreach (TileData tile in layer.Tiles)
            {
                fixture.Host.AcquireTile(layer, tile.Column, tile.Row);
            }

            fixture.RegisterAll(layer);
            return layer;
        }

        /// <summary>
        /// Targets go to the fixture's Out folder. PlaneIndex and TimeFrame of -1 select all planes
        /// and all frames, and import is off unless requested.
        /// </summary>
        private StitchingParameters Parameters(PluginFixture fixture, TileLayer layer, ImageFormat format, string target, bool import = false)
        {
            return new StitchingParameters
            {
                TileLayer = layer,
                ImageFormat = format,
                TargetFilename = Path.Combine(fixture.Folder, "Out", target),
                ProjectLocation = fixture.Project.FileSystemLocation,
                ImportPyramidToProject = import,
                PlaneIndex = -1,
                TimeFrame = -1,
            };
        }

        /// <summary>
        /// Path of the first image of the tile at the given column in row 0; tests delete it to
        /// make registration or stitching fail.
        /// </summary>
        private string TileImage(PluginFixture fixture, TileLayer layer, int column)
        {
            return Path.Combine(layer.GetTilesLocation(fixture.Project.FileSystemLocation), layer.Tiles[column, 0].GetImageFilename(0, 0, 0));
        }

        /// <summary>
        /// The handler is attached before Stitch is called, so a completion raised quickly is not
        /// missed; the method returns that completion's arguments.
        /// </summary>
        private StitchingCompletedEventArgs StitchAndWait(PluginFixture fixture, StitchingParameters parameters)
        {
            StitchingCompletedEventArgs completed = null;
            fixture.StitchManager.StitchingCompleted += (s, e) => completed = e;
            fixture.StitchManager.Stitch(parameters);
            fixture.WaitUntil(() => completed != null);
            return completed;
        }

        /// <summary>
        /// xUnit's Assert.Throws matches the exact type, so the refusal must be a plain Exception;
        /// its message must match in full.
        /// </summary>
        private void AssertRefused(PluginFixture fixture, TileLayer layer, string message)
        {
            var error = Assert.Throws<Exception>(() => fixture.StitchManager.Stitch(this.Parameters(fixture, layer, ImageFormat.Tiff, "Refused.tif")));
            Assert.Equal(message, error.Message);
        }

        /// <summary>
        /// Expects exactly one transform, the automatic alignment, with an identity matrix. Offsets
        /// are scaled by 1e3 and rounded to 6 decimals, so any offset below about 1e-9 counts as
        /// zero.
        /// </summary>
        private void AssertAlignedToIdentity(ImagePyramidLayer pyramid)
        {
            var transform = Assert.Single(pyramid.TransformHistory);
            Assert.Equal("Automatic alignment after stitching", transform.Description);
            var m = transform.Matrix;
            Assert.Equal(new[] { 1.0, 0, 0, 1, 0, 0 }, new[] { m.M11, m.M12, m.M21, m.M22, m.OffsetX * 1e3, m.OffsetY * 1e3 }.Select(v => Math.Round(v, 6)));
        }
    }
}
