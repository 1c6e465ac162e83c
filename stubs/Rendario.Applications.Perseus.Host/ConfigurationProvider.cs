// Stand-in for the host application's folder configuration (Rendario.Applications.Perseus.Host).
using System.IO;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Places each layer's metadata in a folder of the current project.
    /// </summary>
    public class ConfigurationProvider : IConfigurationProvider
    {
        private readonly IProjectService projectService;

        /// <summary>
        /// Creates the provider for the project service's current project.
        /// </summary>
        public ConfigurationProvider(IProjectService projectService)
        {
            this.projectService = projectService;
        }

        /// <summary>
        /// The folder Metadata/&lt;layer Guid&gt; of the current project.
        /// </summary>
        public string GetLayerMetaDataFolder(IImageLayer layer)
        {
            return Path.Combine(this.projectService.CurrentProject.FileSystemLocation, "Metadata", ((LayerAdapter)layer).Layer.Guid.ToString());
        }
    }
}
