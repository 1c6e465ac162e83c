// Stand-in for the host application's layers manager (Rendario.Applications.Perseus.Host).
using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Finds layers in the current project.
    /// </summary>
    public class LayersManagerService : ILayersManagerService
    {
        private readonly IProjectService projectService;

        /// <summary>
        /// Creates the manager for the project service's current project.
        /// </summary>
        public LayersManagerService(IProjectService projectService)
        {
            this.projectService = projectService;
        }

        /// <summary>
        /// Returns the layer with the given Guid, or null when the current project has none.
        /// </summary>
        public IImageLayer FindLayer(Guid layerGuid)
        {
            ILayer layer = this.projectService.CurrentProject?.FindLayer(layerGuid);
            return layer == null ? null : Adapters.CreateAdapter(layer);
        }
    }
}
