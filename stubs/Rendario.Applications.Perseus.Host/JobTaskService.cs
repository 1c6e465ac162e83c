// Stand-in for the host application's job task service (Rendario.Applications.Perseus.Host).
using System.Collections.Generic;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Creates the job list's tasks and keeps them.
    /// </summary>
    public class JobTaskService : IJobTaskService
    {
        private readonly List<JobTask> tasks = new List<JobTask>();

        /// <summary>
        /// A snapshot of the tasks created so far, in order.
        /// </summary>
        public IReadOnlyList<JobTask> Tasks
        {
            get
            {
                lock (this.tasks)
                {
                    return this.tasks.ToArray();
                }
            }
        }

        /// <summary>
        /// Creates and keeps a task.
        /// </summary>
        public IJobTask CreateTask()
        {
            var task = new JobTask();
            lock (this.tasks)
            {
                this.tasks.Add(task);
            }

            return task;
        }

        /// <summary>
        /// Shows the task as background work on the layer.
        /// </summary>
        public void AddBackgroundLayerTask(IImageLayer layer, IJobTask task)
        {
            ((JobTask)task).Layer = layer;
        }
    }
}
