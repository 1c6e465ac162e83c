// Stand-in for the host application's selection contract (Maps.Plugins.Interfaces.Services).
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Holds the user's layer selection.
    /// </summary>
    public interface ISelectionServiceHandler
    {
        /// <summary>
        /// Selects the layer, adding it to the selection or replacing the selection.
        /// </summary>
        void Select(ILayer layer, bool addToSelection);
    }
}
