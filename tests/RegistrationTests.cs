using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.Services.Logging;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Stitching.Types;
using Rendario.Types;
using Xunit;

namespace StitchManager.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void RegisteringEveryTileRegistersThemAndSavesStitchingDataThatReadsBack()
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(2, 2);
                fixture.RegisterAll(layer);

                StitchingDataStore store = fixture.StitchManager.GetStitchingDataStore(layer, fixture.Project.FileSystemLocation, false);
                foreach (TileData tile in layer.Tiles)
                {
                    RegistrationDetails details = tile.RegistrationDetails;
                    Assert.True(details.IsRegistered && details.IsValid && details.LeftRegistrationIsValid && details.TopRegistrationIsValid
                        && details.RightRegistrationIsValid && details.BottomRegistrationIsValid);
                    Tile stitched = store.TileSet.GetTile(tile.Row, tile.Column);
                    Assert.Equal(tile.Column * 900.0, stitched.Position.X, 3);
                    Assert.Equal(tile.Row * 900.0, stitched.Position.Y, 3);
                }

                Assert.Equal(4, store.Registrations.Count(registration => registration.IsValid));
                Assert.True(File.Exists(DataFile(fixture, layer)));
                StitchingDataStore reread = new StitchingDataStoreManager().GetStitchData(layer, fixture.Project.FileSystemLocation, false);
                Assert.Equal(Describe(store), Describe(reread));
            }
        }

        [Fact]
        public void QueuedJobsLockTheLayerRaiseEventsOncePerTileAndQueueOptimisationsOnRowChangeAndLayerEnd()
        {
            using (var fixture = new PluginFixture())
            {
                RecordingLog log = RecordLog(fixture);
                var locks = fixture.Host.LayerLockService;
                TileLayer layer = fixture.AddAcquiredLayer(4, 2);
                TileLayer second = fixture.AddAcquiredLayer(1, 1);
                second.DisplayName = "Second";
                var enqueued = new List<TileData>();
                var dequeued = new List<TileData>();
                var lockedAtDequeue = new List<bool>();
                fixture.StitchManager.TileEnqueuedForRegistration += (sender, e) => enqueued.Add(e.Tile);
                fixture.StitchManager.TileDequeuedFromRegistration += (sender, e) =>
                {
                    dequeued.Add(e.Tile);
                    lockedAtDequeue.Add(locks.IsLocked(e.Tile.TileLayer.Guid));
                };

                // The first row, two tiles of the second row, then the other layer's tile.
                List<TileData> tiles = layer.Tiles.Take(6).Concat(second.Tiles).ToList();

                // The worker waits for the store's lock in its first job, so every job stays queued.
                lock (fixture.StitchManager.GetStitchingDataStore(layer, fixture.Project.FileSystemLocation, true).SyncObject)
                {
                    tiles.ForEach(tile => Register(fixture, tile));
                    Assert.True(fixture.StitchManager.IsBusy() && locks.IsLocked(layer.Guid) && locks.IsLocked(second.Guid));
                    Assert.Equal(tiles, enqueued);
                    Assert.Empty(dequeued);
                }

                fixture.WaitUntil(() => !fixture.StitchManager.IsBusy() && !locks.IsLocked(layer.Guid) && !locks.IsLocked(second.Guid));
                Assert.Equal(tiles, dequeued);
                Assert.All(lockedAtDequeue, Assert.True);
                Assert.Equal(2, log.Lines.Count(line => line.StartsWith("Optomization for TileSet Scan completed")));
                Assert.Equal(1, log.Lines.Count(line => line.StartsWith("Optomization for TileSet Second completed")));
            }
        }

        [Theory]
        [InlineData(10, true)]
        [InlineData(-10, false)]
        public void ArrivingTilesAndLayerRegistrationQueueNothingWhileTheLicenceRefusesAndLayersWithNegativeOverlapsAreNotTracked(double overlap, bool licenceAsked)
        {
            using (var fixture = new PluginFixture())
            {
                var licence = new RefusingLicenseService();
                fixture.Host.ServiceContainer.AddService<ILicenseService>(licence);

                int queued = 0;
                fixture.StitchManager.TileEnqueuedForRegistration += (sender, e) => queued++;
                var layer = new TileLayer("Scan", 2, 2) { OverlapHorizontal = new Percentage(overlap) };
                fixture.Host.AddTileLayer(layer);
                foreach (TileData tile in layer.Tiles)
                {
                    fixture.Host.AcquireTile(layer, tile.Column, tile.Row);
                }

                fixture.StitchManager.RegisterTileLayer(layer, fixture.Project.FileSystemLocation, 0, fixture.Host.Settings.StitchingPreset);
                Assert.False(fixture.StitchManager.IsBusy());
                Assert.Equal(0, queued);
                Assert.Equal(licenceAsked, licence.Asked > 0);
            }
        }

        [Fact]
        public void MissingImagesFailAndFailureAfterRetryCountInARowSuspendsRegistrationSoStitchDoesNotWait()
        {
            PluginFixture.SetAppSetting("TileRegistrar.RetryCount", "1");
            try
            {
                using (var fixture = new PluginFixture())
                {
                    RecordingLog log = RecordLog(fixture);
                    int errorsRaised = 0;
                    var dequeued = new ConcurrentQueue<TileData>();
                    var descriptions = new List<string>();
                    fixture.StitchManager.RegistrationSuccessiveErrors += (sender, e) => errorsRaised++;
                    fixture.StitchManager.TileDequeuedFromRegistration += (sender, e) => dequeued.Enqueue(e.Tile);
                    fixture.StitchManager.CurrentActivityDescriptionChanged += (sender, e) => descriptions.Add(fixture.StitchManager.CurrentActivityDescription);

                    // Columns 0, 3 and 4 have no image file; queued as 0, 1, 3, 4, 2: failure, success, failure, failure
                    // suspends the worker, and column 2 stays queued.
                    TileLayer layer = fixture.AddAcquiredLayer(5, 1);
                    foreach (int column in new[] { 0, 3, 4 })
                    {
                        File.Delete(Path.Combine(layer.GetTilesLocation(fixture.Project.FileSystemLocation), layer.Tiles[column, 0].GetImageFilename(0, 0, 0)));
                    }

                    foreach (int column in new[] { 0, 1, 3, 4, 2 })
                    {
                        Register(fixture, layer.Tiles[column, 0]);
                    }

                    fixture.WaitUntil(() => dequeued.Count == 4);
                    Assert.Equal(3, log.Lines.Count(line => line.StartsWith("Exception in RegisterTileWork") && line.Contains("does not exist")));
                    Assert.Equal(1, errorsRaised);
                    Assert.True(layer.Tiles[1, 0].RegistrationDetails.IsRegistered);
                    Assert.DoesNotContain(layer.Tiles[2, 0], dequeued);
                    Assert.True(fixture.StitchManager.IsBusy());

                    var parameters = new StitchingParameters { TileLayer = layer, ProjectLocation = fixture.Project.FileSystemLocation, WaitForRegistration = true };
                    Exception error = Assert.ThrowsAny<Exception>(() => fixture.StitchManager.Stitch(parameters));
                    Assert.Contains("not been registered", error.Message);
                    Assert.DoesNotContain(descriptions, description => description?.StartsWith("Waiting for registration") == true);
                }
            }
            finally
            {
                PluginFixture.SetAppSetting("TileRegistrar.RetryCount", null);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StoppingOrClearingDropsTheLayersQueuedRegistrationsAndOptimisations(bool clear)
        {
            using (var fixture = new PluginFixture())
            {
                RecordingLog log = RecordLog(fixture);
                string location = fixture.Project.FileSystemLocation;
                TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                TileLayer other = fixture.AddAcquiredLayer(1, 1);
                other.DisplayName = "Other";
                var dequeued = new ConcurrentQueue<TileData>();
                fixture.StitchManager.TileDequeuedFromRegistration += (sender, e) => dequeued.Enqueue(e.Tile);

                // The other layer's optimisation (queued as a reopened project's) runs first and waits for its store,
                // so the layer's own stays pending; the layer's first registration waits for the layer's store.
                lock (fixture.StitchManager.GetStitchingDataStore(other, location, true).SyncObject)
                {
                    lock (fixture.StitchManager.GetStitchingDataStore(layer, location, true).SyncObject)
                    {
                        fixture.Project.QueuedTileOptomizations.Enqueue(new OptomizeJob(location, other));
                        fixture.Project.QueuedTileOptomizations.Enqueue(new OptomizeJob(location, layer));
                        fixture.StitchManager.CurrentProjectChanged(null, fixture.Project);
                        layer.Tiles.ToList().ForEach(tile => Register(fixture, tile));

                        // Saving the project stores the queued jobs in it: wait until the first one runs.
                        fixture.WaitUntil(() =>
                        {
                            fixture.Host.SaveProject();
                            return fixture.Project.QueuedTileRegistrations.Peek().Running;
                        });

                        if (clear)
                        {
                            fixture.StitchManager.ClearStitchingDataStore(layer, location);
                        }
                        else
                        {
                            fixture.StitchManager.StopRegistration(layer);
                        }

                        Assert.Equal(layer.Tiles, dequeued);
                        Assert.False(fixture.Host.LayerLockService.IsLocked(layer.Guid));

                        // Runs after the dropped job that is still running, so waiting for it waits for that job too.
                        Register(fixture, other.Tiles[0, 0]);
                    }
                }

                fixture.WaitUntil(() => !fixture.StitchManager.IsBusy() && !fixture.Host.LayerLockService.IsLocked(other.Guid));
                Assert.Equal(layer.Tiles.Concat(other.Tiles), dequeued);
                Assert.False(File.Exists(DataFile(fixture, layer)));
                Assert.DoesNotContain(log.Lines, line => line.StartsWith("Optomization for TileSet Scan"));
                Assert.Contains(log.Lines, line => line.StartsWith("Optomization for TileSet Other completed"));
            }
        }

        [Fact]
        public void OverrideLayerReadsItsOverridesDataAndKeepsItsFileWhenClearedAndDataOfAnotherGridIsThrownAway()
        {
            using (var fixture = new PluginFixture())
            {
                string location = fixture.Project.FileSystemLocation;
                TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                fixture.RegisterAll(layer);
                var overriding = new TileLayer("Override", 2, 1) { RegistrationOverrideLayer = layer.Guid };
                var otherGrid = new TileLayer("Other grid", 3, 1);
                fixture.Host.AddTileLayer(overriding);
                fixture.Host.AddTileLayer(otherGrid);

                StitchingDataStore store = fixture.StitchManager.GetStitchingDataStore(layer, location, false);
                Assert.Same(store, fixture.StitchManager.GetStitchingDataStore(overriding, location, false));
                fixture.StitchManager.SaveStitchingDataStore(store, overriding, location);
                fixture.StitchManager.ClearStitchingDataStore(overriding, location);
                Assert.True(File.Exists(DataFile(fixture, overriding)));

                Directory.CreateDirectory(otherGrid.GetTilesStitchingMetaDataLocation(location));
                File.Copy(DataFile(fixture, layer), DataFile(fixture, otherGrid));
                Assert.Null(fixture.StitchManager.GetStitchingDataStore(otherGrid, location, false));
                Assert.False(File.Exists(DataFile(fixture, otherGrid)));

                fixture.StitchManager.ClearStitchingDataStore(layer, location);
                Assert.False(File.Exists(DataFile(fixture, layer)));
                Assert.Null(fixture.StitchManager.GetStitchingDataStore(layer, location, false));
            }
        }

        private static string Describe(StitchingDataStore store)
        {
            return string.Join(" ", store.TileSet.Tiles.Select(tile => $"{tile.Row},{tile.Column}@{tile.Position}")
                .Concat(store.Registrations.Select(r => $"{r.ReferenceTile.Row},{r.ReferenceTile.Column}>{r.Tile.Row},{r.Tile.Column}:{r.OffsetX},{r.OffsetY},{r.IsValid}")));
        }

        private static string DataFile(PluginFixture fixture, TileLayer layer)
        {
            return Path.Combine(layer.GetTilesStitchingMetaDataLocation(fixture.Project.FileSystemLocation), StitchingDataStoreManager.RegistrationDataFilename);
        }

        private static void Register(PluginFixture fixture, TileData tile)
        {
            fixture.StitchManager.RegisterTile(tile, fixture.Project.FileSystemLocation, 0, fixture.Host.Settings.StitchingPreset);
        }

        private static RecordingLog RecordLog(PluginFixture fixture)
        {
            var log = new RecordingLog();
            fixture.Host.ServiceContainer.AddService<ILoggingService>(log);
            return log;
        }

        private sealed class RefusingLicenseService : ILicenseService
        {
            public int Asked { get; private set; }

            public LicenseInfo GetLicense(LicenseOptionName option)
            {
                this.Asked++;
                return new LicenseInfo(false);
            }
        }

        private sealed class RecordingLog : ILoggingService
        {
            public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

            public void LogInfo(string message, Originator originator) => this.Lines.Enqueue(message);

            public void LogWarning(string message, Originator originator) => this.Lines.Enqueue(message);

            public void LogError(string message, Originator originator, Exception exception) => this.Lines.Enqueue(message + ": " + exception?.Message);

            public void LogTrace(string message, Originator originator, Exception exception) => this.Lines.Enqueue(message);
        }
    }
}
