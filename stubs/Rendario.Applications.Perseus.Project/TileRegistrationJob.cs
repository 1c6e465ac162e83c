// Stand-in for the host application's queued tile registration job (Rendario.Applications.Perseus.Project).
using System.Collections.Generic;
using Rendario.Applications.Common;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A request to register one tile against its acquired neighbours.
    /// </summary>
    public class TileRegistrationJob : QueuedJob
    {
        /// <summary>
        /// Creates a job for the tile, the project folder, the neighbours to register to,
        /// the stitching profile and the channel to register on.
        /// </summary>
        public TileRegistrationJob(TileData tileData, string projectLocation, List<AdjacentPosition> neighbours, StitchingProfile preset, int channelIndex)
        {
            this.TileData = tileData;
            this.ProjectLocation = projectLocation;
            this.NeighborsToRegisterTo = neighbours;
            this.RegistrationProfileIndex = preset;
            this.RegistrationChannelIndex = channelIndex;
        }

        /// <summary>
        /// Gets the layer of the tile.
        /// </summary>
        public TileLayer TileLayer
        {
            get { return this.TileData.TileLayer; }
        }

        /// <summary>
        /// Gets the tile to register.
        /// </summary>
        public TileData TileData { get; }

        /// <summary>
        /// Gets the project folder.
        /// </summary>
        public string ProjectLocation { get; }

        /// <summary>
        /// Gets the channel to register on.
        /// </summary>
        public int RegistrationChannelIndex { get; }

        /// <summary>
        /// Gets the tile's place in the grid.
        /// </summary>
        public TileKey TileKey
        {
            get { return new TileKey(this.TileData.Row, this.TileData.Column); }
        }

        /// <summary>
        /// Gets the stitching profile of the job, or null for the current settings' profile.
        /// </summary>
        public StitchingProfile? RegistrationProfileIndex { get; }

        /// <summary>
        /// Gets the neighbours to register the tile to.
        /// </summary>
        public List<AdjacentPosition> NeighborsToRegisterTo { get; }
    }
}
