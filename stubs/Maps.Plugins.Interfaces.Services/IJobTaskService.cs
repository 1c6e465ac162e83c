// Stand-in for the host application's job task contracts (Maps.Plugins.Interfaces.Services).
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Creates the tasks the user sees in the job list.
    /// </summary>
    public interface IJobTaskService
    {
        /// <summary>
        /// Creates a task.
        /// </summary>
        IJobTask CreateTask();

        /// <summary>
        /// Shows the task as background work on the layer.
        /// </summary>
        void AddBackgroundLayerTask(IImageLayer layer, IJobTask task);
    }

    /// <summary>
    /// A task in the job list.
    /// </summary>
    public interface IJobTask
    {
        /// <summary>
        /// The task's name.
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// What the task is doing now.
        /// </summary>
        string CurrentActivityDescription { get; set; }

        /// <summary>
        /// The progress, 0 to 1 (NaN when unknown).
        /// </summary>
        double Progress { get; set; }

        /// <summary>
        /// The task's state.
        /// </summary>
        JobState State { get; set; }
    }
}
