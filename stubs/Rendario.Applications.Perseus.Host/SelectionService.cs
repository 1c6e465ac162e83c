// Stand-in for the host application's selection service (Rendario.Applications.Perseus.Host).
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Keeps the selected layers.
    /// </summary>
    public class SelectionService : ISelectionServiceHandler
    {
        private readonly List<ILayer> selection = new List<ILayer>();

        /// <summary>
        /// A snapshot of the selected layers.
        /// </summary>
        public IReadOnlyList<ILayer> SelectedLayers
        {
            get
            {
                lock (this.selection)
                {
                    return this.selection.ToArray();
                }
            }
        }

        /// <summary>
        /// Selects the layer, adding it to the selection or replacing the selection.
        /// </summary>
        public void Select(ILayer layer, bool addToSelection)
        {
            lock (this.selection)
            {
                if (!addToSelection)
                {
                    this.selection.Clear();
                }

                if (!this.selection.Contains(layer))
                {
                    this.selection.Add(layer);
                }
            }
        }
    }
}
