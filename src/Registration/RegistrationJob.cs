/*
 * Asks the stitch manager in the service registry to register one tile layer of the current
 * project. It then blocks on a registration watcher for that layer and passes the watcher's
 * progress on as the job's own.
 */
using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Services;

namespace Rendario.Applications.Perseus.StitchManager.Registration
{
    /// <summary>
    /// Host job that registers a tile layer through the plug-in's stitch manager and runs until
    /// the layer has no registration or optimisation job left.
    /// </summary>
    public class RegistrationJob : IRegistrationJob
    {
        private readonly TileLayer tileLayer;
        private readonly int channelDefinition;
        private readonly StitchingProfile stitchingPreset;

        public RegistrationJob(TileLayer tileLayer, int channelDefinition, StitchingProfile stitchingPreset)
        {
            this.tileLayer = tileLayer;
            this.channelDefinition = channelDefinition;
            this.stitchingPreset = stitchingPreset;
        }

        public event EventHandler<double> ProgressChanged;

        /// <summary>
        /// Matches only the wrapped layer's Guid.
        /// </summary>
        public bool Contains(Guid layerGuid)
        {
            return this.tileLayer.Guid == layerGuid;
        }

        public void Execute()
        {
            IStitchManager stitchManager = MapsServices.GetService<IStitchManager>();
            // The project location is read when the job runs, not when it is built, so it follows
            // whichever project is current then.
            stitchManager.RegisterTileLayer(this.tileLayer, MapsServices.GetService<IProjectService>().CurrentProject.FileSystemLocation, this.channelDefinition, this.stitchingPreset);

            IRegistrationWatcher watcher = stitchManager.CreateRegistrationWatcher(this.tileLayer);
            // Progress is re-raised with this job as sender, and the handler is attached before
            // Start so early progress is not lost.
            watcher.ProgressChanged += (sender, progress) => this.ProgressChanged?.Invoke(this, progress);
            watcher.Start();
            // Execute does not return before Wait returns, so its caller is held until the watcher
            // is done.
            watcher.Wait();
        }
    }
}
