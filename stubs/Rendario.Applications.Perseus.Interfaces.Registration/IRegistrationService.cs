// Stand-in for the host application's registration service contract (Rendario.Applications.Perseus.Interfaces.Registration).
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Interfaces.Registration
{
    /// <summary>
    /// Registers tile layers as jobs.
    /// </summary>
    public interface IRegistrationService
    {
        /// <summary>
        /// Queues a job that registers the layer's tiles.
        /// </summary>
        void QueueRegistrationTiles(TileLayer tileLayer, StitchingProfile stitchingPreset, int channelDefinition);

        /// <summary>
        /// True when the layer can be registered.
        /// </summary>
        bool CanRegister(TileLayer currentTileLayer);

        /// <summary>
        /// True when both of the layer's overlaps are positive.
        /// </summary>
        bool IsPositiveOverlaps(TileLayer currentTileLayer);
    }
}
