// Stand-in for the host application's project service contract (Rendario.Applications.Perseus.Interfaces).
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Holds the current project.
    /// </summary>
    public interface IProjectService
    {
        /// <summary>
        /// Raised before the current project is replaced, with the project being left.
        /// </summary>
        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanging;

        /// <summary>
        /// Raised after the current project was replaced, with the new project.
        /// </summary>
        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;

        /// <summary>
        /// The open project, or null.
        /// </summary>
        PerseusProject CurrentProject { get; }
    }

    /// <summary>
    /// Arguments of the current project events.
    /// </summary>
    public class CurrentProjectChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments for the given project.
        /// </summary>
        public CurrentProjectChangedEventArgs(PerseusProject currentProject)
        {
            this.CurrentProject = currentProject;
        }

        /// <summary>
        /// The project the event is about.
        /// </summary>
        public PerseusProject CurrentProject { get; }
    }
}
