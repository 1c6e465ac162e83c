/*
 * Plays the host: loads the plug-in over a working folder, acquires every tile of a layer,
 * registers each tile with the stitch manager, polls until it is idle and prints each tile's
 * registration flags. It then stitches the layer to a TIFF with pyramid import, waits up to one
 * minute on the completion event, and prints the output files and the new project layer with its
 * transform history. Returns 0 on success and 1 when stitching times out or reports an error.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;

namespace Example
{
    /// <summary>
    /// Does the host application's part: loads the plug-in, acquires a 2 x 3 tile layer,
    /// registers its tiles and stitches it to TIFF with import into the project.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no argument, a fresh folder under the temp path is used, named with the Guid's
            // 32 hex digits so that separate runs do not collide.
            string folder = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "stitch-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            var host = new PerseusHost(folder);
            StitchManagerPlugin.Initialize(host);
            // GetService returns the service last registered as IStitchManager, or null when there
            // is none, so this lookup comes after Initialize.
            var stitchManager = MapsServices.GetService<IStitchManager>();
            Console.WriteLine($"Plug-in loaded in {folder}");

            PerseusProject project = host.OpenProject("Project");
            var layer = new TileLayer("Scan", 3, 2);
            host.AddTileLayer(layer);
            foreach (TileData tile in layer.Tiles)
            {
                host.AcquireTile(layer, tile.Column, tile.Row);
            }

            Console.WriteLine($"Acquired {layer.Rows} x {layer.Columns} tiles; queued for registration: {layer.Tiles.Count(t => t.Queued)}, busy: {stitchManager.IsBusy()} (the licence check refuses)");

            foreach (TileData tile in layer.Tiles)
            {
                stitchManager.RegisterTile(tile, project.FileSystemLocation, layer.ReferenceChannelIndex, host.Settings.StitchingPreset);
            }

            // Blocks until IsBusy reports false, and only then are the registration details read
            // below.
            WaitUntilIdle(stitchManager);
            foreach (TileData tile in layer.Tiles)
            {
                var details = tile.RegistrationDetails;
                Console.WriteLine($"Tile [{tile.Row},{tile.Column}]: registered {details.IsRegistered}, valid {details.IsValid}, left {details.LeftRegistrationIsValid}, top {details.TopRegistrationIsValid}, right {details.RightRegistrationIsValid}, bottom {details.BottomRegistrationIsValid}");
            }

            var store = stitchManager.GetStitchingDataStore(layer, project.FileSystemLocation, false);
            Console.WriteLine($"Stitching data: {Path.Combine(layer.GetTilesStitchingMetaDataLocation(project.FileSystemLocation), StitchingDataStoreManager.RegistrationDataFilename)} ({store.TileSet.Tiles.Count()} tiles, {store.Registrations.Count()} registrations)");

            // Both handlers are attached before Stitch is called, so a completion raised during or
            // right after the call still sets the event.
            var completed = new ManualResetEvent(false);
            StitchingCompletedEventArgs result = null;
            stitchManager.StateChanged += (sender, e) => Console.WriteLine($"Stitching state: {e.State}{(e.Exception != null ? " " + e.Exception.Message : string.Empty)}");
            stitchManager.StitchingCompleted += (sender, e) =>
            {
                result = e;
                completed.Set();
            };
            stitchManager.Stitch(new StitchingParameters
            {
                TileLayer = layer,
                ImageFormat = ImageFormat.Tiff,
                TargetFilename = Path.Combine(folder, "Output", "Scan.tif"),
                ProjectLocation = project.FileSystemLocation,
                WaitForRegistration = true,
                ImportPyramidToProject = true,
                PlaneIndex = -1,
                TimeFrame = -1
            });

            // WaitOne returns false after one minute; the || operator then skips result.Error, and
            // result stays null, which the ?. chain below turns into an empty message.
            if (!completed.WaitOne(TimeSpan.FromMinutes(1)) || result.Error != null)
            {
                Console.WriteLine("Stitching failed: " + result?.Error?.Message);
                return 1;
            }

            foreach (string file in Directory.GetFiles(Path.Combine(folder, "Output")))
            {
                Console.WriteLine($"Output file: {file}");
            }

            // Single throws unless the project holds exactly one image pyramid layer.
            var stitched = project.AllLayers<ImagePyramidLayer>(false).Single();
            Console.WriteLine($"New layer \"{stitched.DisplayName}\" at stage position ({stitched.StagePosition.X.Value:0.######} m, {stitched.StagePosition.Y.Value:0.######} m), {stitched.HorizontalFieldWidth.Value:0.######} m x {stitched.VerticalFieldWidth.Value:0.######} m");
            foreach (var transform in stitched.TransformHistory)
            {
                var m = transform.Matrix;
                // Prints the 2 x 2 linear part row by row, then the translation.
                Console.WriteLine($"Transform \"{transform.Description}\": [{m.M11:0.####} {m.M12:0.####}; {m.M21:0.####} {m.M22:0.####}] + ({m.OffsetX:0.######}, {m.OffsetY:0.######})");
            }

            stitchManager.Dispose();
            return 0;
        }

        /// <summary>
        /// Polls every 50 ms with no time limit and returns at once when the manager is not busy.
        /// </summary>
        private static void WaitUntilIdle(IStitchManager stitchManager)
        {
            while (stitchManager.IsBusy())
            {
                Thread.Sleep(50);
            }
        }
    }
}
