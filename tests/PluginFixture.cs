using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Xunit;

// The host's services are one static registry, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StitchManager.Tests
{
    /// <summary>
    /// Starts the host stand-in and the plug-in in a fresh folder, with one open project.
    /// </summary>
    internal sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "stitch-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Folder);
            this.Host = new PerseusHost(this.Folder);
            StitchManagerPlugin.Initialize(this.Host);
            this.StitchManager = MapsServices.GetService<IStitchManager>();
            this.Project = this.Host.OpenProject("Project");
        }

        public string Folder { get; }

        public PerseusHost Host { get; }

        public IStitchManager StitchManager { get; }

        public PerseusProject Project { get; }

        /// <summary>
        /// Adds a tile layer to the project and acquires every tile of it.
        /// </summary>
        public TileLayer AddAcquiredLayer(uint columns, uint rows)
        {
            var layer = new TileLayer("Scan", columns, rows);
            this.Host.AddTileLayer(layer);
            foreach (TileData tile in layer.Tiles)
            {
                this.Host.AcquireTile(layer, tile.Column, tile.Row);
            }

            return layer;
        }

        /// <summary>
        /// Queues every acquired tile of the layer for registration.
        /// </summary>
        public void QueueAll(TileLayer layer)
        {
            foreach (TileData tile in layer.Tiles.Where(t => t.Acquired))
            {
                this.StitchManager.RegisterTile(tile, this.Project.FileSystemLocation, layer.ReferenceChannelIndex, this.Host.Settings.StitchingPreset);
            }
        }

        /// <summary>
        /// Queues every acquired tile of the layer for registration and waits for the work to end.
        /// </summary>
        public void RegisterAll(TileLayer layer)
        {
            this.QueueAll(layer);
            this.WaitUntil(() => !this.StitchManager.IsBusy() && !this.Host.LayerLockService.IsLocked(layer.Guid));
        }

        /// <summary>
        /// Waits until the condition holds, failing after ten seconds.
        /// </summary>
        public void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting.");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Sets an app setting of the running program (null removes it).
        /// </summary>
        public static void SetAppSetting(string key, string value)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove(key);
            if (value != null)
            {
                configuration.AppSettings.Settings.Add(key, value);
            }

            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        public void Dispose()
        {
            this.StitchManager.Dispose();
            try
            {
                Directory.Delete(this.Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
