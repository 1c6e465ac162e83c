/*
 * Answers whether a tile layer can be registered and passes registration requests to the job
 * director as queued jobs.
 */
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.StitchManager.Registration
{
    public class RegistrationService : IRegistrationService
    {
        private IProcessingJobDirector processingJobDirector;

        public RegistrationService(IProcessingJobDirector processingJobDirector)
        {
            this.processingJobDirector = processingJobDirector;
        }

        public void QueueRegistrationTiles(TileLayer tileLayer, StitchingProfile stitchingPreset, int channelDefinition)
        {
            processingJobDirector.QueueJob(new RegistrationJob(tileLayer, channelDefinition, stitchingPreset));
        }

        public bool CanRegister(TileLayer currentTileLayer)
        {
            // Registration needs at least two visible acquired tiles to compare, and it is refused
            // while the layer uses a registration override layer.
            return currentTileLayer != null && currentTileLayer.CountVisibleAcquiredTiles() > 1
                && currentTileLayer.RegistrationOverrideLayer == null;
        }

        public bool IsPositiveOverlaps(TileLayer currentTileLayer)
        {
            // A missing overlap makes the lifted comparison false, so both overlaps must be
            // present and at least zero.
            return currentTileLayer != null && (currentTileLayer.OverlapHorizontal?.RawValue >= 0) && (currentTileLayer.OverlapVertical?.RawValue >= 0);
        }
    }
}
