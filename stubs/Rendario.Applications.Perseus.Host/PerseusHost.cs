// Stand-in for the host application itself (Rendario.Applications.Perseus.Host).
using System;
using System.IO;
using Maps.Common.PerseusBase;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.DispatcherInterfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.ServiceClient;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// The host application reduced to its services: it sets them all up for projects kept in one folder,
    /// and does what the real host does when projects open and save, layers are added and tiles arrive.
    /// </summary>
    public class PerseusHost : IPerseusApplication
    {
        private readonly string folder;

        /// <summary>
        /// Clears MapsServices, then creates and registers every host service; projects go under the folder.
        /// </summary>
        public PerseusHost(string folder)
        {
            this.folder = folder;
            MapsServices.Clear();

            this.ServiceContainer = new ServiceContainer();
            this.ServicesManager = new InProcessServicesManager();
            this.ProjectService = new ProjectService();
            this.ProjectWatcher = new ProjectWatcher();
            this.ImagePyramidManager = new ImagePyramidManager(this.ServicesManager);
            this.Settings = new StitchingSettings { Autoalign = true, StitchingPreset = StitchingProfile.Fluorescence };
            this.ConfigurationService = new ConfigurationService();
            this.ConfigurationService.AddSettings<IStitchingSettings>(this.Settings);
            this.LayerLockService = new LayerLockService();
            this.ProcessingJobDirector = new ProcessingJobDirector();
            this.AcquisitionJobDirector = new AcquisitionJobDirector();
            this.JobTaskService = new JobTaskService();
            this.HistogramService = new HistogramService();
            this.MetadataService = new MetadataService();
            this.SelectionService = new SelectionService();

            this.ServiceContainer.AddService<IMapsServicesManager>(this.ServicesManager);
            this.ServiceContainer.AddService<IProjectService>(this.ProjectService);
            this.ServiceContainer.AddService<IConfigurationService>(this.ConfigurationService);
            this.ServiceContainer.AddService<ILoggingService>(new LoggingService());
            this.ServiceContainer.AddService<ILicenseService>(new LicenseService());
            this.ServiceContainer.AddService<ILayerLockService>(this.LayerLockService);
            this.ServiceContainer.AddService<IProcessingJobDirector>(this.ProcessingJobDirector);
            this.ServiceContainer.AddService<IAcquisitionJobDirector>(this.AcquisitionJobDirector);
            this.ServiceContainer.AddService<IJobTaskService>(this.JobTaskService);
            this.ServiceContainer.AddService<IHistogramService>(this.HistogramService);
            this.ServiceContainer.AddService<IMetadataService>(this.MetadataService);
            this.ServiceContainer.AddService<IConfigurationProvider>(new ConfigurationProvider(this.ProjectService));
            this.ServiceContainer.AddService<ILayersManagerService>(new LayersManagerService(this.ProjectService));
            this.ServiceContainer.AddService<ISelectionServiceHandler>(this.SelectionService);
            this.ServiceContainer.AddService<IImageDataService>(new ImageDataService());
            this.ServiceContainer.AddService<ITileLayerManager>(new TileLayerManager());
        }

        /// <summary>
        /// The service container (it stores into MapsServices).
        /// </summary>
        public ServiceContainer ServiceContainer { get; }

        /// <summary>
        /// Starts the in-process stitching services and keeps what they last stitched.
        /// </summary>
        public InProcessServicesManager ServicesManager { get; }

        /// <summary>
        /// Holds the current project.
        /// </summary>
        public ProjectService ProjectService { get; }

        /// <summary>
        /// Announces changes in the open project.
        /// </summary>
        public ProjectWatcher ProjectWatcher { get; }

        /// <summary>
        /// Imports stitched images as pyramids.
        /// </summary>
        public ImagePyramidManager ImagePyramidManager { get; }

        /// <summary>
        /// The stitching settings (Autoalign on, Fluorescence preset).
        /// </summary>
        public StitchingSettings Settings { get; }

        /// <summary>
        /// Hands out the settings objects.
        /// </summary>
        public ConfigurationService ConfigurationService { get; }

        /// <summary>
        /// The layers' write locks.
        /// </summary>
        public LayerLockService LayerLockService { get; }

        /// <summary>
        /// Runs processing jobs such as registration jobs.
        /// </summary>
        public ProcessingJobDirector ProcessingJobDirector { get; }

        /// <summary>
        /// Tracks the running acquisition.
        /// </summary>
        public AcquisitionJobDirector AcquisitionJobDirector { get; }

        /// <summary>
        /// Keeps the job list's tasks.
        /// </summary>
        public JobTaskService JobTaskService { get; }

        /// <summary>
        /// Keeps the channels' histograms.
        /// </summary>
        public HistogramService HistogramService { get; }

        /// <summary>
        /// Keeps the metadata providers and the image metadata copies.
        /// </summary>
        public MetadataService MetadataService { get; }

        /// <summary>
        /// Keeps the layer selection.
        /// </summary>
        public SelectionService SelectionService { get; }

        IProjectWatcher IPerseusApplication.ProjectWatcher
        {
            get { return this.ProjectWatcher; }
        }

        IImagePyramidManager IPerseusApplication.ImagePyramidManager
        {
            get { return this.ImagePyramidManager; }
        }

        IServiceContainer IPerseusApplication.ServiceContainer
        {
            get { return this.ServiceContainer; }
        }

        /// <summary>
        /// Opens a new project with one layer group in the folder's sub-folder of the given name and makes it current.
        /// </summary>
        public PerseusProject OpenProject(string name)
        {
            PerseusProject previous = this.ProjectService.CurrentProject;
            var project = new PerseusProject(Path.Combine(this.folder, name));
            Directory.CreateDirectory(project.FileSystemLocation);
            project.LayerGroups.Add(new LayerGroup("Layers"));

            this.ProjectService.SwitchTo(project);
            this.ProjectWatcher.RaiseProjectChanged(new ProjectChangeEventArgs { OldProject = previous, NewProject = project });
            MapsServices.GetService<IStitchManager>()?.CurrentProjectChanged(previous, project);
            return project;
        }

        /// <summary>
        /// Lets the stitch manager store its queued jobs into the current project, as before saving it.
        /// </summary>
        public void SaveProject()
        {
            MapsServices.GetService<IStitchManager>()?.CurrentProjectWillBeSaved(this.ProjectService.CurrentProject);
        }

        /// <summary>
        /// Adds the layer to the current project's first group.
        /// </summary>
        public void AddTileLayer(TileLayer layer)
        {
            this.ProjectService.CurrentProject.LayerGroups[0].Layers.Add(layer);
            this.ProjectWatcher.RaiseLayerAdded(new LayerAddedEventArgs { Layer = layer });
        }

        /// <summary>
        /// Acquires a tile: writes a blank placeholder image for every channel and plane of the last time frame
        /// into the layer's tile folder and records it on the layer, which raises TileImageChanged.
        /// </summary>
        public void AcquireTile(TileLayer layer, int column, int row)
        {
            string tilesFolder = layer.GetTilesLocation(this.ProjectService.CurrentProject.FileSystemLocation);
            Directory.CreateDirectory(tilesFolder);

            int timeFrame = layer.TimeFrames - 1;
            for (int channel = 0; channel < layer.ChannelDefinitions.Count; channel++)
            {
                for (int plane = layer.FirstPlaneIndex; plane < layer.FirstPlaneIndex + layer.Planes; plane++)
                {
                    string filename = $"tile_C{column}_R{row}_Ch{channel}_Z{plane}_T{timeFrame}.tif";
                    File.WriteAllBytes(Path.Combine(tilesFolder, filename), Array.Empty<byte>());
                    layer.SetTileImage(column, row, channel, plane, timeFrame, filename);
                }
            }
        }
    }
}
