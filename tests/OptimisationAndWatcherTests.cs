/*
 * Tests the stitch manager's optimisation, its restore of alignment state when a project opens,
 * its registration watchers and job tasks, and the registration service, all against a
 * PluginFixture host. Most tests add an acquired tile layer, register all its tiles, then change
 * registrations in the layer's StitchingDataStore (shifted offsets or invalid flags) and run
 * Reoptomize or RegisterTile to see how tile RegistrationDetails and saved positions follow.
 * Watcher and job tests hold the store's SyncObject lock so that queued registrations wait while
 * the test looks at the queued state, then wait through time-limited helpers. Tests that create
 * their own host or manager also dispose the stitch manager involved.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Stitching.Types;
using Rendario.Types;
using Xunit;

namespace StitchManager.Tests
{
    public class OptimisationAndWatcherTests
    {
        [Fact]
        public void ReoptomizeRecomputesPositionsFromTheRegistrationsAndSetsRegistrationDetails()
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                fixture.RegisterAll(layer);
                StitchingDataStore store = this.Store(fixture, layer);
                TileRegistration measured = this.Find(store, 0, 0, 0, 1);
                // The registration between TileKey(0,0) and TileKey(0,1) is replaced by one
                // shifted by +40 and +10, so the new positions must follow the edited offsets
                // rather than the measured ones.
                store.Registrations.Replace(new TileRegistration(measured.ReferenceTile, measured.Tile, measured.OffsetX + 40, measured.OffsetY + 10));
                // Tiles is indexed [column, row], so this is the second tile. Clearing its details
                // lets the asserts show that Reoptomize sets them again.
                layer.Tiles[1, 0].RegistrationDetails = RegistrationDetails.Empty;

                fixture.StitchManager.Reoptomize(layer, fixture.Project.FileSystemLocation);

                Tile reference = store.TileSet.GetTile(measured.ReferenceTile);
                Tile moved = store.TileSet.GetTile(measured.Tile);
                // The relative position must equal the edited offset to three decimal places.
                Assert.Equal(measured.OffsetX + 40, moved.Position.X - reference.Position.X, 3);
                Assert.Equal(measured.OffsetY + 10, moved.Position.Y - reference.Position.Y, 3);
                RegistrationDetails details = layer.Tiles[1, 0].RegistrationDetails;
                // On the column-1 tile, the left registration is its link to column 0, which stays
                // valid here.
                Assert.True(details.IsRegistered && details.IsValid && details.LeftRegistrationIsValid);
            }
        }

        [Fact]
        public void RegisteringATileQueuesAnOptimisationThatSplitsIslandsAndSavesTheStore()
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(3, 1);
                fixture.RegisterAll(layer);
                // Marks the link between columns 1 and 2 of row 0 invalid, which cuts tile 2 off
                // from the rest.
                this.Find(this.Store(fixture, layer), 0, 1, 0, 2).IsValid = false;

                fixture.StitchManager.RegisterTile(layer.Tiles[0, 0], fixture.Project.FileSystemLocation, 0, fixture.Host.Settings.StitchingPreset);
                // RegisterTile only queues the work, so the test waits until the manager is no
                // longer busy.
                fixture.WaitUntil(() => !fixture.StitchManager.IsBusy());

                RegistrationDetails beyond = layer.Tiles[2, 0].RegistrationDetails;
                // The tile beyond the cut is still registered, but it and its left link are marked
                // invalid.
                Assert.True(beyond.IsRegistered && !beyond.IsValid && !beyond.LeftRegistrationIsValid);
                // The store is loaded from its file rather than taken from the manager, so this
                // checks what was written to disk.
                StitchingDataStore saved = StitchingDataStoreManager.LoadTileLayerStitchData(layer, fixture.Project.FileSystemLocation);
                Assert.False(saved.TileSet.GetTile(0, 2).PositioningDetails.IsValidPosition, "The optimisation's result is saved.");
            }
        }

        /// <summary>
        /// invalidPairs holds groups of four: row, column, other row, other column. On a 2×2 layer,
        /// invalid links (0,0)-(0,1) and (1,0)-(1,1) split the columns, so only the left flags
        /// fail. Invalid links (0,0)-(1,0) and (0,1)-(1,1) split the rows, so only the top flags
        /// fail. A single invalid link (0,0)-(0,1) splits nothing, because row 1 still joins the
        /// two columns.
        /// </summary>
        [Theory]
        [InlineData(new[] { 0, 0, 0, 1, 1, 0, 1, 1 }, false, true)]
        [InlineData(new[] { 0, 0, 1, 0, 0, 1, 1, 1 }, true, false)]
        [InlineData(new[] { 0, 0, 0, 1 }, true, true)]
        public void ReoptomizeMarksLeftOrTopInvalidOnlyWhereInvalidRegistrationsSplitTheLayer(int[] invalidPairs, bool secondColumnLeftValid, bool secondRowTopValid)
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(2, 2);
                fixture.RegisterAll(layer);
                StitchingDataStore store = this.Store(fixture, layer);
                for (int i = 0; i < invalidPairs.Length; i += 4)
                {
                    this.Find(store, invalidPairs[i], invalidPairs[i + 1], invalidPairs[i + 2], invalidPairs[i + 3]).IsValid = false;
                }

                fixture.StitchManager.Reoptomize(layer, fixture.Project.FileSystemLocation);

                foreach (TileData tile in layer.Tiles)
                {
                    RegistrationDetails details = tile.RegistrationDetails;
                    // Right and bottom flags, and the tile's overall validity, hold in every case.
                    Assert.True(details.IsRegistered && details.IsValid && details.RightRegistrationIsValid && details.BottomRegistrationIsValid);
                    // Column 0 has no left neighbour, so it is expected to be valid whatever the
                    // case.
                    Assert.Equal(tile.Column == 0 || secondColumnLeftValid, details.LeftRegistrationIsValid);
                    Assert.Equal(tile.Row == 0 || secondRowTopValid, details.TopRegistrationIsValid);
                }
            }
        }

        [Fact]
        public void OpeningAProjectRestoresAlignmentStateFromStitchingDataOncePerLayer()
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                var unregistered = new TileLayer("Other", 2, 1);
                fixture.RegisterAll(layer);
                StitchingDataStore store = this.Store(fixture, layer);
                this.Find(store, 0, 0, 0, 1).IsValid = false;
                // The invalid link is saved to the layer's stitching data file, which is all that
                // the fresh host can read later.
                fixture.StitchManager.SaveStitchingDataStore(store, layer, fixture.Project.FileSystemLocation);
                layer.Tiles[1, 0].RegistrationDetails = RegistrationDetails.Empty;

                // A fresh host and plug-in open the project, so the state can only come from StitchingData.xml.
                var host = new PerseusHost(fixture.Folder);
                // A new plug-in instance on a new host. The finally disposes whichever
                // IStitchManager MapsServices then resolves.
                StitchManagerPlugin.Initialize(host);
                try
                {
                    var project = new PerseusProject(fixture.Project.FileSystemLocation);
                    // The group holds the registered layer and a layer that has no stitching data.
                    project.LayerGroups.Add(new LayerGroup("Layers") { Layers = { layer, unregistered } });
                    host.ProjectService.SwitchTo(project);

                    Assert.True(layer.Tiles[1, 0].RegistrationDetails.IsRegistered);
                    Assert.False(layer.Tiles[1, 0].RegistrationDetails.LeftRegistrationIsValid);
                    // Both layers end up using failed registrations, including the one with no
                    // stitching data.
                    Assert.True(layer.IsUsingFailedRegistrations && unregistered.IsUsingFailedRegistrations);

                    layer.Tiles[1, 0].RegistrationDetails = RegistrationDetails.Empty;
                    // Opening the same project again must not restore a second time, so the
                    // cleared details stay cleared.
                    host.ProjectService.SwitchTo(project);
                    Assert.False(layer.Tiles[1, 0].RegistrationDetails.IsRegistered);
                }
                finally
                {
                    MapsServices.GetService<IStitchManager>().Dispose();
                }
            }
        }

        [Fact]
        public void RegistrationWatcherReportsProgressAndTilesUntilItsLayerHasNoJobLeft()
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(3, 1);
                IRegistrationWatcher watcher = fixture.StitchManager.CreateRegistrationWatcher(layer);
                // This watcher belongs to another layer that has nothing queued.
                IRegistrationWatcher idleWatcher = fixture.StitchManager.CreateRegistrationWatcher(fixture.AddAcquiredLayer(2, 1));
                var progress = new ConcurrentQueue<double>();
                var idleProgress = new ConcurrentQueue<double>();
                var activities = new ConcurrentQueue<string>();
                watcher.ProgressChanged += (sender, value) => progress.Enqueue(value);
                idleWatcher.ProgressChanged += (sender, value) => idleProgress.Enqueue(value);
                watcher.ProgressActivityChanged += (sender, text) => activities.Enqueue(text);

                // Holding the store's lock keeps the registrations queued until the watcher has counted them.
                lock (this.Store(fixture, layer, true).SyncObject)
                {
                    fixture.QueueAll(layer);
                    watcher.Start();
                    // Waits for the first report, the 0 sent on start, while the jobs are still
                    // blocked by the lock.
                    fixture.WaitUntil(() => !progress.IsEmpty);

                    // Another layer's watcher ends at once: this layer's jobs are not its own.
                    idleWatcher.Start();
                    // Called inside the lock: the other layer's watcher must end even while this
                    // layer's jobs cannot run.
                    Assert.True(this.EndsInTime(idleWatcher.Wait));
                }

                // Once the lock is released the jobs run and the watcher ends.
                Assert.True(this.EndsInTime(watcher.Wait));
                Assert.False(fixture.StitchManager.IsBusy());
                double[] values = progress.ToArray();
                Assert.Equal(0d, values[0]);
                // Worked case: three tiles give reports of 0, then 100/3 ≈ 33.333 after the first
                // tile, and end at 100.
                Assert.Equal(100d / 3, values[1], 3);
                Assert.Equal(100d, values.Last());
                // One message per tile, with a one-based row and column, so row 0 column 0 reads
                // [1,1].
                Assert.Equal(new[] { "Tile [1,1] registered", "Tile [1,2] registered", "Tile [1,3] registered" }, activities);
                // The other layer's watcher sends only its starting 0.
                Assert.Equal(new[] { 0d }, idleProgress);
            }
        }

        [Fact]
        public void StitchManagerWatcherShowsATileRegistrationTaskUntilTheLayerIsRegistered()
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                JobTask task;
                lock (this.Store(fixture, layer, true).SyncObject)
                {
                    fixture.QueueAll(layer);
                    task = this.TaskOf(fixture, layer);
                    Assert.Equal("Tile registration", task.DisplayName);
                    // While the lock holds the jobs back, the task is active with no progress.
                    Assert.Equal((JobState.Active, 0d), (task.State, task.Progress));
                }

                fixture.WaitUntil(() => !fixture.StitchManager.IsBusy() && task.State == JobState.Completed);
                // Task progress runs from 0 to 1, unlike the watcher's 0 to 100.
                Assert.Equal(1d, task.Progress);
            }
        }

        [Fact]
        public void StitchManagerWatcherCompletesAPartlyRegisteredTaskOnlyAfterTheAcquisition()
        {
            using (var fixture = new PluginFixture())
            {
                // Of four tiles, two are acquired, one is queued for acquisition and one is not planned.
                var layer = new TileLayer("Scan", 4, 1);
                fixture.Host.AddTileLayer(layer);
                fixture.Host.AcquisitionJobDirector.StartJob(new AcquisitionJob(layer.Guid));
                fixture.Host.AcquireTile(layer, 0, 0);
                fixture.Host.AcquireTile(layer, 1, 0);
                // Tile 2 is queued for acquisition and tile 3 is neither acquired nor queued.
                layer.Tiles[2, 0].Queued = true;

                fixture.QueueAll(layer);
                JobTask task = this.TaskOf(fixture, layer);
                // Worked case: two registered tiles out of the three acquired or queued give 2/3,
                // and the unplanned fourth tile is not counted.
                fixture.WaitUntil(() => !fixture.StitchManager.IsBusy() && task.Progress == 2d / 3 && task.CurrentActivityDescription == "Processing tile (1,0)...");

                // A short wait for a negative: without the acquisition the task completes within milliseconds.
                Thread.Sleep(100);
                // The acquisition job is still running, so the task must stay active.
                Assert.Equal(JobState.Active, task.State);

                fixture.Host.AcquisitionJobDirector.FinishJob();
                // Only finishing the acquisition lets the task complete, with progress then at 1.
                fixture.WaitUntil(() => task.State == JobState.Completed);
                Assert.Equal(1d, task.Progress);
            }
        }

        [Fact]
        public void WithRegistrationDisabledTheWatcherCompletesAnOptimisationTaskAfterTheAcquisitionAndStitchDoesNotWait()
        {
            using (var fixture = new PluginFixture())
            {
                // A separate manager with registration turned off. It is initialised before use
                // and disposed in finally.
                var manager = new Rendario.Applications.Perseus.StitchManager.StitchManager(fixture.Host, fixture.Host.Settings, registrationEnabled: false);
                manager.Initialize();
                try
                {
                    TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                    fixture.Host.AcquisitionJobDirector.StartJob(new AcquisitionJob(layer.Guid));
                    fixture.Project.QueuedTileOptomizations.Enqueue(new OptomizeJob(fixture.Project.FileSystemLocation, layer));
                    // The optimisation is queued on the project before the manager is told of the
                    // project change, after which the test expects an "Optimization..." activity.
                    manager.CurrentProjectChanged(null, fixture.Project);
                    JobTask task = this.TaskOf(fixture, layer);
                    fixture.WaitUntil(() => !manager.IsBusy() && task.CurrentActivityDescription == "Optimization...");
                    // Even with the manager idle, the task stays active while the acquisition job
                    // runs.
                    Assert.Equal(JobState.Active, task.State);

                    fixture.Host.AcquisitionJobDirector.FinishJob();
                    fixture.WaitUntil(() => task.State == JobState.Completed);

                    var parameters = new StitchingParameters { TileLayer = layer, WaitForRegistration = true, ProjectLocation = fixture.Project.FileSystemLocation };
                    // With registration off, Stitch fails at once with this message instead of
                    // waiting. Assert.Throws needs the exact Exception type.
                    var error = Assert.Throws<Exception>(() => manager.Stitch(parameters));
                    Assert.Equal("TileLayer is not prepared for stitching. Some acquired tiles have not been registered yet.", error.Message);
                }
                finally
                {
                    manager.Dispose();
                }
            }
        }

        [Fact]
        public void RegistrationJobHoldsTheLayerUntilItsQueuedJobsHaveRun()
        {
            using (var fixture = new PluginFixture())
            {
                TileLayer layer = fixture.AddAcquiredLayer(2, 1);
                ProcessingJobDirector director = fixture.Host.ProcessingJobDirector;
                lock (this.Store(fixture, layer, true).SyncObject)
                {
                    fixture.QueueAll(layer);
                    // Queues the layer a second time through the registration service while the
                    // lock still blocks the jobs, then waits until the director shows the layer in
                    // a running registration job.
                    MapsServices.GetService<IRegistrationService>().QueueRegistrationTiles(layer, fixture.Host.Settings.StitchingPreset, 0);
                    fixture.WaitUntil(() => director.IsLayerInRunningJob<IRegistrationJob>(layer.Guid));
                }

                Assert.True(this.EndsInTime(director.WaitUntilIdle));
                // After the jobs run, the layer is no longer held by a registration job.
                Assert.False(fixture.StitchManager.IsBusy() || director.IsLayerInRunningJob<IRegistrationJob>(layer.Guid));
                Assert.All(layer.Tiles, tile => Assert.True(tile.RegistrationDetails.IsRegistered));
            }
        }

        [Fact]
        public void RegistrationServiceNeedsSeveralAcquiredTilesNoOverrideAndNonNegativeOverlaps()
        {
            using (var fixture = new PluginFixture())
            {
                IRegistrationService service = MapsServices.GetService<IRegistrationService>();
                TileLayer single = fixture.AddAcquiredLayer(1, 1);
                TileLayer pair = fixture.AddAcquiredLayer(2, 1);

                // A null layer and a one-tile layer are both refused.
                Assert.False(service.CanRegister(null) || service.CanRegister(single));
                Assert.True(service.CanRegister(pair) && service.IsPositiveOverlaps(pair));
                pair.RegistrationOverrideLayer = single.Guid;
                pair.OverlapVertical = new Percentage(0);
                // Any registration override layer blocks registration.
                Assert.False(service.CanRegister(pair));
                // A zero overlap still counts as valid here.
                Assert.True(service.IsPositiveOverlaps(pair));
                pair.OverlapHorizontal = new Percentage(-1);
                Assert.False(service.IsPositiveOverlaps(pair));
                pair.OverlapHorizontal = null;
                // A missing (null) overlap fails just like a negative one.
                Assert.False(service.IsPositiveOverlaps(pair));
            }
        }

        private StitchingDataStore Store(PluginFixture fixture, TileLayer layer, bool create = false)
        {
            // create is true in the watcher and job tests, so that a store and its lock object
            // exist before any tile is registered.
            return fixture.StitchManager.GetStitchingDataStore(layer, fixture.Project.FileSystemLocation, create);
        }

        private TileRegistration Find(StitchingDataStore store, int row, int column, int otherRow, int otherColumn)
        {
            var keys = new[] { new TileKey(row, column), new TileKey(otherRow, otherColumn) };
            // Matches the pair in either order. Single throws unless exactly one registration
            // links the two tiles.
            return store.Registrations.Single(r => keys.Contains(r.ReferenceTile) && keys.Contains(r.Tile));
        }

        private bool EndsInTime(Action wait)
        {
            // The wait runs on a background thread, so a wait that never returns cannot keep the
            // process alive.
            var thread = new Thread(() => wait()) { IsBackground = true };
            thread.Start();
            // Returns false after 10 seconds, and the thread is left running.
            return thread.Join(TimeSpan.FromSeconds(10));
        }

        private JobTask TaskOf(PluginFixture fixture, TileLayer layer)
        {
            // Expects exactly one task for the layer. The cast throws if a task's Layer is not a
            // LayerAdapter.
            return fixture.Host.JobTaskService.Tasks.Single(task => ((LayerAdapter)task.Layer).Layer == layer);
        }
    }
}
