// Stand-in for the host application's project service (Rendario.Applications.Perseus.Host).
using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Holds the current project and announces when the host switches it.
    /// </summary>
    public class ProjectService : IProjectService
    {
        /// <summary>
        /// Raised before the switch, with the project being left.
        /// </summary>
        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanging;

        /// <summary>
        /// Raised after the switch, with the new project.
        /// </summary>
        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;

        /// <summary>
        /// The open project, or null.
        /// </summary>
        public PerseusProject CurrentProject { get; private set; }

        /// <summary>
        /// Makes the project current: raises CurrentProjectChanging, switches, raises CurrentProjectChanged.
        /// </summary>
        public void SwitchTo(PerseusProject project)
        {
            this.CurrentProjectChanging?.Invoke(this, new CurrentProjectChangedEventArgs(this.CurrentProject));
            this.CurrentProject = project;
            this.CurrentProjectChanged?.Invoke(this, new CurrentProjectChangedEventArgs(project));
        }
    }
}
