// Stand-in for the host application's contract given to plug-ins (Rendario.Applications.Perseus.Interfaces).
using Maps.Common.Pyramid;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// The host application as a plug-in sees it.
    /// </summary>
    public interface IPerseusApplication
    {
        /// <summary>
        /// Reports changes in the open project.
        /// </summary>
        IProjectWatcher ProjectWatcher { get; }

        /// <summary>
        /// Manages the image pyramids of the project.
        /// </summary>
        IImagePyramidManager ImagePyramidManager { get; }

        /// <summary>
        /// Holds the application's services.
        /// </summary>
        IServiceContainer ServiceContainer { get; }
    }
}
