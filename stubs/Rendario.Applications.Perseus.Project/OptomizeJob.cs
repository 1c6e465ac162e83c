// Stand-in for the host application's queued tile position optimisation job (Rendario.Applications.Perseus.Project).
using Rendario.Applications.Common;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A request to recompute the tile positions of a layer from its registrations.
    /// </summary>
    public class OptomizeJob : QueuedJob
    {
        /// <summary>
        /// Creates a job for the project folder and the layer.
        /// </summary>
        public OptomizeJob(string projectLocation, TileLayer tileLayer)
        {
            this.ProjectLocation = projectLocation;
            this.TileLayer = tileLayer;
        }

        /// <summary>
        /// Gets the layer to optimise.
        /// </summary>
        public TileLayer TileLayer { get; }

        /// <summary>
        /// Gets the project folder.
        /// </summary>
        public string ProjectLocation { get; }
    }
}
