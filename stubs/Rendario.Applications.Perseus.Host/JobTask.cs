// Stand-in for the host application's job task (Rendario.Applications.Perseus.Host).
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// A task in the job list.
    /// </summary>
    public class JobTask : IJobTask
    {
        /// <summary>
        /// The task's name.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// What the task is doing now.
        /// </summary>
        public string CurrentActivityDescription { get; set; }

        /// <summary>
        /// The progress, 0 to 1 (NaN when unknown).
        /// </summary>
        public double Progress { get; set; }

        /// <summary>
        /// The task's state.
        /// </summary>
        public JobState State { get; set; }

        /// <summary>
        /// The layer the task works on in the background, or null.
        /// </summary>
        public IImageLayer Layer { get; set; }
    }
}
