// Stand-in for the host application's job contracts (Maps.Common.PerseusBase).
using System;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// A piece of work the host runs through a job director.
    /// </summary>
    public interface IJob
    {
        /// <summary>
        /// Raised with the job's progress.
        /// </summary>
        event EventHandler<double> ProgressChanged;

        /// <summary>
        /// True when the job works on the layer.
        /// </summary>
        bool Contains(Guid layerGuid);

        /// <summary>
        /// Runs the job to its end.
        /// </summary>
        void Execute();
    }

    /// <summary>
    /// A job that registers a tile layer.
    /// </summary>
    public interface IRegistrationJob : IJob
    {
    }

    /// <summary>
    /// A job that acquires images into layers.
    /// </summary>
    public interface IAcquisitionJob : IJob
    {
    }
}
