/*
 * Declares a queued worker for tile registration jobs. Callers enqueue single tiles with their
 * project location, channel and stitching profile, remove whole tile layers, list jobs for a
 * project, and subscribe to events raised as tiles and layers enter or leave the queue, or when
 * errors repeat.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.StitchManager
{
    public interface ITileRegistrar : IQueuedJobWorker<TileRegistrationJob>
    {
        event EventHandler<TileLayerProcessEventArgs> TileLayerEnqueued;
        event EventHandler<TileLayerProcessEventArgs> TileLayerDequeued;
        event EventHandler<TileQueueEventArgs> TileEnqueued;
        event EventHandler<TileQueueEventArgs> TileDequeued;
        event EventHandler SuccessiveErrors;
        void ChangeServiceLogLocation(string path);
        IEnumerable<TileRegistrationJob> GetJobsForProject(string projectLocation);
        void EnqueueRegisterTile(TileData tileData, string projectLocation, int channelIndex, StitchingProfile stitchingPreset);
        void DequeueRegisterTiles(TileLayer tileLayer);
    }
}
