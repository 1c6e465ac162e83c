// Stand-in for the host application's acquisition job (Rendario.Applications.Perseus.Host).
using System;
using System.Linq;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// An acquisition into the given layers; the host acquires the tiles itself while the job is current.
    /// </summary>
    public class AcquisitionJob : IAcquisitionJob
    {
        private readonly Guid[] layers;

        /// <summary>
        /// Creates a job acquiring into the given layers.
        /// </summary>
        public AcquisitionJob(params Guid[] layers)
        {
            this.layers = layers;
        }

        /// <summary>
        /// Never raised: the host reports the acquisition through the tiles.
        /// </summary>
        public event EventHandler<double> ProgressChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// True when the job acquires into the layer.
        /// </summary>
        public bool Contains(Guid layerGuid)
        {
            return this.layers.Contains(layerGuid);
        }

        /// <summary>
        /// Does nothing: the host acquires the tiles (PerseusHost.AcquireTile) between StartJob and FinishJob.
        /// </summary>
        public void Execute()
        {
        }
    }
}
