using Rendario.Applications.Perseus.DispatcherInterfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager.Extensions;
using Rendario.Applications.Perseus.StitchManager.Metadata;
using Rendario.Applications.Perseus.StitchManager.Properties;
using Rendario.Applications.SAL;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.ServiceClient;
using Rendario.Stitching.Types;
using Rendario.Types;
using Maps.Common.Pyramid;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Common.TilingMath;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Media = System.Windows.Media;
using Size = System.Drawing.Size;
using Point = System.Windows.Point;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Rendario.Applications.Perseus.StitchManager
{
    /// <summary>
    /// Manager class for the task of stitching a TileLayer.
    /// Also includes a service for registering TileImages (in the background) 
    /// while they are being captured, and produces the TileRegistration file
    /// necessary for the fallback stitching method.  Also allows the TileImages
    /// to first be optomized using the advanced algorithms inside the TileRegistrar
    /// before being stitched.
    /// </summary>
    public class StitchManager : IStitchManager, IDisposable
    {
        #region Fields and Properties

        private ITileRegistrar tileRegistrar;
        private TileOptomizer tileOptomizer;
        private readonly StitchingDataStoreManager dataStoreManager;
        private IStitchingServiceProxy stitchingService;
        private ImageStitchingResults imageStitchingResults;
        private readonly List<TileLayer> stitchingTileLayers = new List<TileLayer>();
        private readonly IList<TileLayer> tileLayersInRegistrar = new List<TileLayer>();
        private readonly IList<TileLayer> tileLayersInOptomizer = new List<TileLayer>();
        private readonly IList<TileLayer> tileLayerJobsInRegistrar = new List<TileLayer>();
        private readonly IList<TileLayer> tileLayerJobsInOptomizer = new List<TileLayer>();
        private readonly ManualResetEvent stitchingCancelled = new ManualResetEvent(false);
        private readonly ManualResetEvent tileRegistrarFailed = new ManualResetEvent(false);
        private readonly ManualResetEvent stitchingCompleted = new ManualResetEvent(false);

        // Needed to be able to update state from the stitching thread
        private readonly Dispatcher mainThreadDispatcher = Dispatcher.CurrentDispatcher;
        private readonly IImagePyramidManager imagePyramidManager;
        private readonly StitchingService.Factory stitchingServiceFactory;
        private readonly IMapsServicesManager mapsServicesManager;
        private readonly IStitchingSettings stitchingSettings;
        private IMetadataService metadataService;
        private IImageDataService imageDataService;
        /// <summary>
        /// This is the default byte limit for TIFF output. The constructor replaces it when the
        /// MaxTiffImageSizeInBytes app setting is present and not empty.
        /// </summary>
        private readonly ulong maxTiffSizeInBytes = int.MaxValue;  // In bytes (int.MaxValue is 2^31 - 1 bytes). Taken from Maps.Plugins.Formats.TifImageFormat.
        private Dictionary<Guid, IDisposable> keys = new Dictionary<Guid, IDisposable>();

        private IProjectService projectService
        {
            get { return MapsServices.GetService<IProjectService>(); }
        }

        private IHistogramService histogramService
        {
            get { return MapsServices.GetService<IHistogramService>(); }
        }

        private ISelectionServiceHandler selectionServiceHandler
        {
            get { return MapsServices.GetService<ISelectionServiceHandler>(); }
        }

        private ILayerLockService layerLockService
        {
            get { return MapsServices.GetService<ILayerLockService>(); }
        }

        private ILicenseService licenseService
        {
            get { return MapsServices.GetService<ILicenseService>(); }
        }

        private IJobDirector jobDirector
        {
            get { return MapsServices.GetService<IProcessingJobDirector>(); }
        }

        private bool Autoalign
        {
            get
            {
                return MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>().Autoalign;
            }
        }

        #endregion

        /// <summary>
        /// Creates an instance of StitchManager.
        /// </summary>
        /// <param name="application">The IPerseusApplication which may be
        /// used as a context for services the StitchManager requires.</param>
        /// <param name="stitchingSettings"></param>
        /// <param name="registrationEnabled">When true, the StitchManager
        /// will attempt to create and execute a * TileRegistrar during stitching.</param>
        public StitchManager(IPerseusApplication application, IStitchingSettings stitchingSettings, bool registrationEnabled)
            : this(application.ProjectWatcher,
                               application.ImagePyramidManager,
                               stitchingSettings,
                               StitchingService.CreateService,
                               TileOptomizer.CreateMultiPassPositionCalculator,
                               registrationEnabled,
                               application.ServiceContainer,
                               application.ServiceContainer.GetService<IMapsServicesManager>())
        {
        }

        /// <summary>
        /// This constructor is exactly like the original constructor above, except that it allows you to specify
        /// a factory for creating ITileSetPositionCalculators (useful for unit testing StitchManager).
        /// </summary>
        public StitchManager(IProjectWatcher projectWatcher,
                             IImagePyramidManager imagePyramidManager,
                             IStitchingSettings stitchingSettings,
                             StitchingService.Factory stitchingServiceFactory,
                             TileOptomizer.TileSetPositionCalculatorFactory tileSetPositionCalculatorFactory,
                             bool registrationEnabled,
                             IServiceContainer serviceContainer,
                             IMapsServicesManager mapsServicesManager,
                             ITileRegistrar registrar = null)
        {
            this.imagePyramidManager = imagePyramidManager;
            this.stitchingServiceFactory = stitchingServiceFactory;
            this.mapsServicesManager = mapsServicesManager;
            this.stitchingSettings = stitchingSettings;

            // The setting is parsed with ulong.Parse, so a value that is not an unsigned integer
            // throws here and the StitchManager is never constructed.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MaxTiffImageSizeInBytes"]))
            {
                this.maxTiffSizeInBytes = ulong.Parse(ConfigurationManager.AppSettings["MaxTiffImageSizeInBytes"]);
            }

            // Create the data store manager
            this.dataStoreManager = new StitchingDataStoreManager();

            // Hook events
            this.projectService.CurrentProjectChanging += new EventHandler<CurrentProjectChangedEventArgs>(this.ProjectManager_CurrentProjectChanging);
            this.projectService.CurrentProjectChanged += new EventHandler<CurrentProjectChangedEventArgs>(this.ProjectService_CurrentProjectChanged);

            // Create the TileOptomizer
            this.tileOptomizer = new TileOptomizer(this.dataStoreManager, tileSetPositionCalculatorFactory);
            this.tileOptomizer.TileLayerEnqueued += this.TileOptomizer_TileLayerEnqueued;
            this.tileOptomizer.TileLayerDequeued += this.TileOptomizer_TileLayerDequeued;

            // Create the TileRegistrar
            if (registrationEnabled)
            {
                // An injected registrar replaces the default one but gets the same event
                // subscriptions.
                this.tileRegistrar = registrar ?? new TileRegistrar(this.tileOptomizer, this.dataStoreManager, this, stitchingSettings, stitchingServiceFactory, mapsServicesManager);
                this.tileRegistrar.TileLayerEnqueued += this.TileRegistrar_TileLayerEnqueued;
                this.tileRegistrar.TileLayerDequeued += this.TileRegistrar_TileLayerDequeued;
                this.tileRegistrar.SuccessiveErrors += this.TileRegistrar_SuccessiveErrors;
                this.tileRegistrar.TileEnqueued += this.TileRegistrar_TileEnqueued;
                this.tileRegistrar.TileDequeued += this.TileRegistrar_TileDequeued;
            }

            // Setup events on the project watcher
            projectWatcher.TileMoved += new EventHandler<TileMovedEventArgs>(this.projectWatcher_TileMoved);
            projectWatcher.TileLayerResized += new EventHandler<TileLayerResizedEventArgs>(this.projectWatcher_TileLayerResized);
            projectWatcher.TileLayerResizeFinished += new EventHandler<TileLayerResizeEventArgs>(this.projectWatcher_TileLayerResizeFinished);
            projectWatcher.ProjectChanged += new EventHandler<ProjectChangeEventArgs>(this.projectWatcher_ProjectChanged);
            projectWatcher.LayerAdded += new EventHandler<LayerAddedEventArgs>(this.projectWatcher_LayerAdded);
            projectWatcher.LayerRemoved += new EventHandler<LayerRemovedEventArgs>(this.projectWatcher_LayerRemoved);
        }

        private void ProjectService_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            // This runs once per layer. The flag is set even when no data store exists, so layers
            // without registration are not checked again.
            foreach (TileLayer tileLayer in e.CurrentProject.AllLayers<TileLayer>(false))
            {
                if (tileLayer.IsUsingFailedRegistrations == false)
                {
                    // Passing false means no data store is created for a layer that has none.
                    StitchingDataStore dataStore = this.GetStitchingDataStore(tileLayer, e.CurrentProject.FileSystemLocation, false);
                    if (dataStore != null)
                    {
                        TileOptomizer.UpdateTileAlignmentState(tileLayer, dataStore);
                    }

                    // set this flag so this does not happen again repeatedly
                    tileLayer.IsUsingFailedRegistrations = true;
                }
            }
        }

        private void ProjectManager_CurrentProjectChanging(object sender, EventArgs e)
        {
            // Every held layer lock is released before the project switches, because keys are
            // Guids from the old project.
            this.ClearCache();
        }

        /// <summary>
        /// Initializes the stitch manager.  Watches for new tile registration
        /// files, and initializes the metadata service for the stitching metadata provider.
        /// </summary>
        public void Initialize()
        {
            // Watching starts only after Initialize, not at construction.
            StitchManagerWatcher.StartWatching(this.tileRegistrar, this.tileOptomizer);

            // Register metadata provider
            this.metadataService = MapsServices.GetService<IMetadataService>();
            this.metadataService.AddProvider(new StitchingMetadataProvider(MapsServices.GetService<IConfigurationProvider>(), MapsServices.GetService<ILayersManagerService>()));

            this.imageDataService = MapsServices.GetService<IImageDataService>();
        }

        private void projectWatcher_LayerRemoved(object sender, LayerRemovedEventArgs e)
        {
            this.UnhookFromLayer(e.Layer);
        }


        private void projectWatcher_LayerAdded(object sender, LayerAddedEventArgs e)
        {
            this.HookOnLayer(e.Layer);
        }

        private void projectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            if (e.OldProject != null)
            {
                foreach (LayerGroup layer in e.OldProject.LayerGroups)
                {
                    this.UnhookFromLayer(layer);
                }
            }

            if (e.NewProject != null)
            {

                foreach (LayerGroup layer in e.NewProject.LayerGroups)
                {
                    this.HookOnLayer(layer);
                }
            }
        }

        private void HookOnLayer(ILayer layer)
        {
            var tileLayer = layer as TileLayer;
            if (tileLayer != null)
            {
                tileLayer.TileImageChanged += new EventHandler<TileImageChangedEventArgs>(this.TileLayer_TileImageChanged);
                tileLayer.LayerIsToReset += new EventHandler<TileLayerResetEventArgs>(this.TileLayer_LayerIsToReset);
                tileLayer.ReferencePlaneChanged += this.TileLayer_ReferencePlaneChanged;
                tileLayer.ReferenceChannelChanged += this.TileLayer_ReferenceChannelChanged;
            }


            var group = layer as ILayerGroup;
            if (group != null)
            {
                foreach (ILayer childLayer in group.Layers)
                {
                    HookOnLayer(childLayer);
                }
            }
        }

        private void UnhookFromLayer(ILayer layer)
        {
            var tileLayer = layer as TileLayer;
            if (tileLayer != null)
            {
                tileLayer.TileImageChanged -= new EventHandler<TileImageChangedEventArgs>(this.TileLayer_TileImageChanged);
                tileLayer.LayerIsToReset -= new EventHandler<TileLayerResetEventArgs>(this.TileLayer_LayerIsToReset);
                tileLayer.ReferencePlaneChanged -= this.TileLayer_ReferencePlaneChanged;
                tileLayer.ReferenceChannelChanged -= this.TileLayer_ReferenceChannelChanged;
            }

            var group = layer as ILayerGroup;
            if (group != null)
            {
                foreach (ILayer childLayer in group.Layers)
                {
                    UnhookFromLayer(childLayer);
                }
            }
        }

        private void TileLayer_ReferenceChannelChanged(object sender, EventArgs e)
        {
            this.TileLayer_ReferenceChanged(sender, e);
        }

        private void TileLayer_ReferencePlaneChanged(object sender, EventArgs e)
        {
            this.TileLayer_ReferenceChanged(sender, e);
        }

        private void TileLayer_ReferenceChanged(object sender, EventArgs e)
        {
            var tileLayer = sender as TileLayer;
            // A running registration job already covers this layer, so a reference change does not
            // restart it.
            if (jobDirector.IsLayerInRunningJob<IRegistrationJob>(tileLayer.Guid))
            {
                return; // "Do not register a layer if the registration job is running."
            }

            RegisterTileLayer(sender as TileLayer, this.projectService.CurrentProject.FileSystemLocation, tileLayer.ReferenceChannelIndex, this.stitchingSettings.StitchingPreset);
        }

        private void TileLayer_TileImageChanged(object sender, TileImageChangedEventArgs e)
        {
            var tileLayer = sender as TileLayer;
            // A negative overlap marks a layer that is not registered at all.
            if (tileLayer.OverlapHorizontal < 0 || tileLayer.OverlapVertical < 0)
            {
                // projection nav and non-survey projection layers will have negative overlaps.
                // These do not need to be tracked for registration
                return;
            }

            var regService = MapsServices.GetServices<ITileLayerManager>().FirstOrDefault(x => x.CanServe(Adapters.CreateAdapter(tileLayer)));
            if (regService == null || !regService.IsRegistrationSupported(Adapters.CreateAdapter(tileLayer)))
            {
                return;
            }

            // Check license. Only register if licensed.
            if (this.licenseService.GetLicense(LicenseOptionName.TileRegistration).IsActivated)
            {
                if (!tileLayer.RegistrationOverrideLayer.HasValue)
                {
                    bool tileIsUsedInRegistration = false;
                    TileData changedTile = tileLayer.Tiles[e.Column, e.Row];

                    if (changedTile.Acquired && !string.IsNullOrEmpty(e.NewFilename))
                    {
                        // Check to see if we are at the referenceChannel. If we are return true, otherwise false.
                        if (e.Channel == tileLayer.ReferenceChannelIndex &&
                            e.Plane == tileLayer.ReferencePlane &&
                            e.TimeFrame == tileLayer.TimeFrames -1)
                        {
                            tileIsUsedInRegistration = true;

                            // Since the tiles size has changed, we cannot use the previously registered position
                            tileIsUsedInRegistration &= e.NewSubRect.IsEmpty;
                        }
                    }

                    // The tile is queued only if it has an image for the reference channel at the
                    // last time frame.
                    if (changedTile.Acquired && !string.IsNullOrEmpty(changedTile.GetImageFilename(tileLayer.ReferenceChannelIndex, tileLayer.ReferencePlane,
                                                                                                                           tileLayer.TimeFrames - 1)) && tileIsUsedInRegistration)
                    {
                        this.RegisterTile(changedTile, this.projectService.CurrentProject.FileSystemLocation, tileLayer.ReferenceChannelIndex, stitchingSettings.StitchingPreset);
                    }
                }
            }
        }

        public bool TileLayerHasReferenceTilesAcquired(TileLayer tileLayer)
        {
            foreach (TileData tile in tileLayer.Tiles)
            {
                if (tile.Queued)
                {
                    return false;
                }

                // A tile still in progress counts as acquired only once its reference image for
                // the last time frame exists. A queued tile blocks at once.
                if (tile.InProgress && string.IsNullOrEmpty(tile.GetImageFilename(tileLayer.ReferenceChannelIndex, tileLayer.ReferencePlane, tileLayer.TimeFrames - 1)))
                {
                    return false;
                }
            }

            return true;
        }

        public void ChangeServiceLogLocation()
        {
            if (this.projectService.CurrentProject != null)
            {
                if (this.tileRegistrar != null)
                {
                    this.tileRegistrar.ChangeServiceLogLocation(this.projectService.CurrentProject.FileSystemLocation);
                }

                if (this.stitchingService != null && this.stitchingService.Channel.State == CommunicationState.Opened)
                {
                    try
                    {
                        this.stitchingService.Outbound.Ping();
                        this.stitchingService.Outbound.SetLogLocation(this.projectService.CurrentProject.FileSystemLocation);
                    }
                    catch (Exception exc)
                    {
                        Log.Trace("Exception thrown from StitchingService.Ping()", exc);
                    }
                }
            }
        }

        private void TileLayer_LayerIsToReset(object sender, TileLayerResetEventArgs e)
        {
            var tileLayer = sender as TileLayer;
            this.ClearStitchingDataStore(tileLayer, this.projectService.CurrentProject.FileSystemLocation);
        }

        /// <summary>
        /// Event handler for any tile registration jobs that get started by this manager
        /// or any other manager.  We keep track of tile layers so we can check them before starting
        /// a stitching process.
        /// </summary>
        private void TileRegistrar_TileLayerEnqueued(object sender, TileLayerProcessEventArgs e)
        {
            // update blocking
            lock (this.tileLayerJobsInRegistrar)
            {
                this.tileLayerJobsInRegistrar.Add(e.TileLayer);
            }

            this.UpdateTileLayerProcessingState(e.TileLayer);
        }

        private void TileRegistrar_TileLayerDequeued(object sender, TileLayerProcessEventArgs e)
        {
            // update blocking
            lock (this.tileLayerJobsInRegistrar)
            {
                this.tileLayerJobsInRegistrar.Remove(e.TileLayer);
            }
            this.UpdateTileLayerProcessingState(e.TileLayer);
        }

        private void TileRegistrar_SuccessiveErrors(object sender, EventArgs e)
        {
            this.tileRegistrarFailed.Set();
            this.RegistrationSuccessiveErrors?.Invoke(this, EventArgs.Empty);
        }

        private void TileOptomizer_TileLayerEnqueued(object sender, TileOptomizer.TileLayerProcessEventArgs e)
        {
            // update blocking
            lock (this.tileLayerJobsInOptomizer)
            {
                this.tileLayerJobsInOptomizer.Add(e.TileLayer);
            }
            this.UpdateTileLayerProcessingState(e.TileLayer);
        }

        private void TileOptomizer_TileLayerDequeued(object sender, TileOptomizer.TileLayerProcessEventArgs e)
        {
            // update blocking
            lock (this.tileLayerJobsInOptomizer)
            {
                this.tileLayerJobsInOptomizer.Remove(e.TileLayer);
            }
            this.UpdateTileLayerProcessingState(e.TileLayer);
        }

        /// <summary>
        /// Called when a job begins stitching, and notifies the stitch manager of this fact
        /// so that the tile layer can be watched for critical changes.
        /// </summary>
        private void OnTileLayerStitchingBegin(TileLayer tileLayer)
        {
            this.UpdateTileLayerProcessingState(tileLayer);
        }

        /// <summary>
        /// Called when a job completes stitching.
        /// </summary>
        private void OnTileLayerStitchingEnd(TileLayer tileLayer)
        {
            this.UpdateTileLayerProcessingState(tileLayer);
        }

        /// <summary>
        /// Called on any event that occurs during registration of TileImages where
        /// something may be affecting the tile layer.  It checks if the tile layer
        /// is logically being affected by the stitching or registration processes, and
        /// locks (or unlocks) it accordingly.
        /// </summary>
        /// <param name="tileLayer"></param>
        private void UpdateTileLayerProcessingState(TileLayer tileLayer)
        {
            this.UpdateTileLayerBlocking(tileLayer);
            // The event is raised after each state update. WaitForRegistration subscribes to it to
            // re-check whether the layer has left both job lists.
            this.TileLayerProcessingStateChanged?.Invoke(this, null);
        }

        // an event raised on tileLayerProcessingStateChanges
        event EventHandler TileLayerProcessingStateChanged;

        private void UpdateTileLayerBlocking(TileLayer tileLayer)
        {
            bool shouldBeLocked = false;

            // check for stitching
            lock (stitchingTileLayers)
            {
                if (stitchingTileLayers.Contains(tileLayer))
                {
                    shouldBeLocked = true;
                }
            }

            // Check for registration...
            lock (tileLayerJobsInRegistrar)
            {
                if (!shouldBeLocked && tileLayerJobsInRegistrar.Contains(tileLayer))
                {
                    shouldBeLocked = true;
                }
            }

            // Check for optomization...
            lock (tileLayerJobsInOptomizer)
            {
                if (!shouldBeLocked && tileLayerJobsInOptomizer.Contains(tileLayer))
                {
                    shouldBeLocked = true;
                }
            }

            lock (this.keys)
            {
                // CHANGE IN LOCK STATE — if we should lock
                if (shouldBeLocked && !keys.ContainsKey(tileLayer.Guid))
                {
                    this.keys.Add(tileLayer.Guid, this.layerLockService[tileLayer.Guid].WaitForLock(TimeSpan.FromSeconds(5), LayerPermission.Write));
                }
                // If we should not be locked
                else if (!shouldBeLocked && this.keys.ContainsKey(tileLayer.Guid))
                {
                    // if this condition is true, we are not waiting on locks, just dispose
                    this.keys[tileLayer.Guid].Dispose();
                    this.keys.Remove(tileLayer.Guid);
                }
            }

            // Otherwise, no state change
        }

        /// <summary>
        /// Invoked when a tile is enqueued for registration.
        /// </summary>
        private void TileRegistrar_TileEnqueued(object sender, TileQueueEventArgs e)
        {
            this.TileEnqueuedForRegistration?.Invoke(this, new TileRegistrationEventArgs(e.Tile));
        }

        /// <summary>
        /// Invoked when a tile is dequeued for registration.
        /// </summary>
        private void TileRegistrar_TileDequeued(object sender, TileQueueEventArgs e)
        {
            this.TileDequeuedFromRegistration?.Invoke(this, new TileRegistrationEventArgs(e.Tile));
        }

        /// <summary>
        /// Attached to by the GUI to be notified of internal tile registration queue events.
        /// </summary>
        public event EventHandler<TileRegistrationEventArgs> TileEnqueuedForRegistration;

        /// <summary>
        /// Attached to by the GUI to be notified of internal tile registration queue events.
        /// </summary>
        public event EventHandler<TileRegistrationEventArgs> TileDequeuedFromRegistration;

        public void CurrentProjectChanged(PerseusProject previousProject, PerseusProject currentProject)
        {
            // Remove existing project
            if (previousProject != null)
            {
                // Jobs still pending for the old project are saved into it and removed from the
                // workers, so they can be queued again when that project is reopened.
                lock (previousProject)
                {
                    if (this.tileRegistrar != null)
                    {
                        var registrationJobsRemain = this.StoreRemainingRegJobs(previousProject);
                        this.tileRegistrar.DequeueJobs(registrationJobsRemain);
                    }

                    var optimziationJobsRemain = this.StoreRemainingOptJobs(previousProject);
                    this.tileOptomizer.DequeueJobs(optimziationJobsRemain);
                }
            }

            // Enqueue jobs for new project
            if (currentProject != null)
            {
                lock (currentProject)
                {
                    // The registrar exists only when registration is enabled, so registration jobs
                    // are skipped when it is null.
                    this.tileRegistrar?.EnqueueJobs(currentProject.QueuedTileRegistrations);
                    this.tileOptomizer.EnqueueJobs(currentProject.QueuedTileOptomizations);
                }
            }
        }

        private IEnumerable<OptomizeJob> StoreRemainingOptJobs(PerseusProject previousProject)
        {
            IEnumerable<OptomizeJob> remainingJobs = this.tileOptomizer.GetJobsForProject(previousProject.FileSystemLocation);

            // The stored queue is replaced, not appended to, so saving twice does not duplicate
            // jobs.
            previousProject.QueuedTileOptomizations.Clear();
            foreach (OptomizeJob optomizeJob in remainingJobs)
            {
                previousProject.QueuedTileOptomizations.Enqueue(optomizeJob);
            }

            return remainingJobs;
        }

        private IEnumerable<TileRegistrationJob> StoreRemainingRegJobs(PerseusProject project)
        {
            if (this.tileRegistrar != null)
            {
                var remainingJobs = this.tileRegistrar.GetJobsForProject(project.FileSystemLocation);

                project.QueuedTileRegistrations.Clear();
                foreach (var remainingJob in remainingJobs)
                {
                    project.QueuedTileRegistrations.Enqueue(remainingJob);
                }

                return remainingJobs;
            }
            // Returns null when registration is disabled. The only caller checks for the registrar
            // before calling.
            return null;
        }

        public void CurrentProjectWillBeSaved(PerseusProject project)
        {
            // The project is locked, as in CurrentProjectChanged, so saving and switching do not
            // snapshot the queues at the same time.
            lock (project)
            {
                this.StoreRemainingRegJobs(project);
                this.StoreRemainingOptJobs(project);
            }
        }

        public bool IsBusy()
        {
            return (this.tileRegistrar != null && this.tileRegistrar.IsBusy()) // If tile registrar is busy
                || this.tileOptomizer.IsBusy() // OR if tile optomizer is busy
                || this.State == StitchingState.Initializing // OR if stitching is in progress
                || this.State == StitchingState.Stitching
                || this.State == StitchingState.Exporting
                || this.State == StitchingState.Finalizing;
        }

        private void projectWatcher_TileLayerResized(object sender, TileLayerResizedEventArgs e)
        {
            this.dataStoreManager.ResizeStitchData(e.TileLayer, e.Left, e.Up, this.projectService.CurrentProject.FileSystemLocation, (int)e.OldRows, (int)e.OldColumns);
        }

        private void projectWatcher_TileMoved(object sender, TileMovedEventArgs e)
        {
            // Only moves in the reference channel and plane at the last time frame change the
            // registration data.
            if (e.Channel == e.TileLayer.ReferenceChannelIndex && e.Plane == e.TileLayer.ReferencePlane && e.TimeFrame == e.TileLayer.TimeFrames - 1) // e.TileLayer.TimeFrames is one more than the last index, whereas e.TimeFrame is the last index
            {
                this.dataStoreManager.MoveTileInStitchData(e.TileLayer, this.projectService.CurrentProject.FileSystemLocation, e.OldRow, e.OldColumn, e.OldFilename, e.NewRow, e.NewColumn, e.NewFilename);
            }
        }

        private void projectWatcher_TileLayerResizeFinished(object sender, TileLayerResizeEventArgs e)
        {
            this.dataStoreManager.FinalizeStitchDataResize(e.TileLayer, this.projectService.CurrentProject.FileSystemLocation, e.Left, e.Up, (int)e.OldColumns, (int)e.OldRows);
        }

        public void Stitch(StitchingParameters parameters)
        {
            // The cancel event is reset at the start of every run, so a cancel left over from an
            // earlier run has no effect.
            this.stitchingCancelled.Reset();

            this.UpdateState(StitchingState.Initializing);
            this.Progress = new Percentage(0.0);
            this.CurrentActivityDescription = "Initializing...";

            // Get the TileLayer that holds the registration data
            var registrationLayer = ResolveRegistrationOverrideLayer(parameters.TileLayer);
            if (registrationLayer == null)
            {
                throw new Exception("Attempt to stitch using an overridden registration layer that cannot be found.");
            }

            // The override layer must have the same grid, because the tile cells are indexed by
            // column and row.
            if (parameters.TileLayer.Columns != registrationLayer.Columns ||
                parameters.TileLayer.Rows != registrationLayer.Rows)
            {
                throw new Exception("Attempt to stitch using an overridden registration layer with different dimensions to the layer being stitched.");
            }
            

            // NOTE: All prerequisite checks are moved from the stitching command class
            // here to ensure they always get called

            // Ensure layer is prepared for stitching
            if (!parameters.TileLayer.HasAcquiredTiles)
            {
                throw new Exception("TileLayer is not prepared for stitching. It does not contain any acquired data.");
            }
            else if (parameters.TileLayer.IsLockedByAcquisition())
            {
                throw new Exception("TileLayer is not prepared for stitching. Acquisition has not finished yet.");
            }
            else if (parameters.TileLayer.ReferencePlane < 0)
            {
                throw new Exception("TileLayer is not prepared for stitching. Reference plane has not been set.");
            }
            else if (parameters.WaitForRegistration && this.tileRegistrar != null && this.tileRegistrar.IsReady())
            {
                this.WaitForRegistration(registrationLayer);
            }
            bool registrationIsSuccessful = true;

            int registeredtilecount = 0;
            // A tile is counted when it has an image for the reference channel, the reference
            // plane and the last time frame. Its registration state is read from the same cell of
            // the registration layer.
            foreach (TileData tile in parameters.TileLayer.Tiles)
            {
                if (tile.Acquired && !string.IsNullOrEmpty(tile.GetImageFilename(parameters.TileLayer.ReferenceChannelIndex, parameters.TileLayer.ReferencePlane,
                                                                                 parameters.TileLayer.TimeFrames - 1)))
                {
                    registeredtilecount++;

                    //a new or moved tile, the stitching needs to be disabled
                    if (registrationLayer.Tiles[tile.Column, tile.Row].RegistrationDetails.IsRegistered == false)
                    {
                        registrationIsSuccessful = false;
                    }
                }
            }

            // The check throws only when more than one tile is counted. A layer with a single
            // acquired tile stitches even if that tile is unregistered.
            if (!registrationIsSuccessful && registeredtilecount > 1)
                throw new Exception("TileLayer is not prepared for stitching. Some acquired tiles have not been registered yet.");

            // The rest of the work runs on a thread-pool thread. Stitch returns once the checks
            // pass, and completion is reported through the events.
            ThreadPool.QueueUserWorkItem(this.StitchInternal, parameters);
        }

        // Given a stitch layer, this checks to see if it has a registration override layer, and will return
        // the TileLayer that contains the registration data. If there is no override, the stitch layer is returned.
        // If there is an override but it cannot be found, then we return null.
        private TileLayer ResolveRegistrationOverrideLayer(TileLayer stitchLayer)
        {
            if (!stitchLayer.RegistrationOverrideLayer.HasValue)
            {
                return stitchLayer;
            }

            return this.projectService.CurrentProject.FindLayer(stitchLayer.RegistrationOverrideLayer.Value) as TileLayer;
        }

        private void WaitForRegistration(TileLayer registrationLayer)
        {
            this.CurrentActivityDescription = "Waiting for registration to complete...";

            ManualResetEvent ready = new ManualResetEvent(false);
            EventHandler handleWaitComplete = (x, y) => this.SetEventIfRegistrationComplete(registrationLayer, ready);

            try
            {
                this.TileLayerProcessingStateChanged += handleWaitComplete;

                // The check runs once before waiting, so a layer with no pending jobs sets ready
                // at once instead of waiting for an event that may never come.
                handleWaitComplete(null, null);     // Check for condition on function entry

                // Index 0 is cancel, 1 is ready and 2 is registrar failure. On failure the method
                // only logs and returns, and stitching continues with whatever registration
                // exists.
                int index = WaitHandle.WaitAny(new WaitHandle[] { stitchingCancelled, ready, tileRegistrarFailed });
                if (index == 0)
                {
                    this.UpdateState(StitchingState.Ready);
                    throw new Exception("User canceled while waiting for registration to complete.");
                }
                else if (index == 2)
                {
                    Log.Info("Waiting for registration of " + registrationLayer.DisplayName + " stopped. Registration failed.");
                }
            }
            finally
            {
                this.TileLayerProcessingStateChanged -= handleWaitComplete;
            }
        }

        /// <summary>
        /// This sets the event only when the layer is in neither the registrar's nor the
        /// optimiser's job list.
        /// </summary>
        private void SetEventIfRegistrationComplete(TileLayer layer, EventWaitHandle readyEvent)
        {
            lock (this.tileLayerJobsInRegistrar)
            {
                if (this.tileLayerJobsInRegistrar.Contains(layer))
                {
                    return; // not complete, exit early
                }
            }

            // check optimizer now. finally, set if complete
            lock (this.tileLayerJobsInOptomizer)
            {
                if (this.tileLayerJobsInOptomizer.Contains(layer))
                {
                    return; // not complete, exit early
                }
            }

            readyEvent.Set();
        }

        /// <summary>
        /// Enqueues a tile layer for registration.  If the information exists, the tile layer will not be reregistered.
        /// </summary>
        /// <param name="tileLayer">The TileLayer to be registered.</param>
        /// <param name="projectLocation">The location of the parent PerseusProject (obtained from the ProjectWatcher).</param>
        public void RegisterTileLayer(TileLayer tileLayer, string projectLocation, int registrationChannelIndex, StitchingProfile stitchingPreset)
        {
            if (tileLayer.OverlapHorizontal < 0 || tileLayer.OverlapVertical < 0)
            {
                // projection nav and non-survey projection layers will have negative overlaps.
                // These do not need to be tracked for registration
                return;
            }

            // Check license. Only register if licensed.
            if (this.licenseService.GetLicense(LicenseOptionName.TileRegistration).IsActivated)
            {
                if (!tileLayer.RegistrationOverrideLayer.HasValue)
                {
                    // Clear registration and queue up all of the acquired tiles
                    this.ClearStitchingDataStore(tileLayer, this.projectService.CurrentProject.FileSystemLocation);
                    // Registration details are reset on the layer itself, even though the data
                    // store is only deleted when there is no override.
                    foreach (TileData tileData in tileLayer.Tiles)
                    {
                        tileData.RegistrationDetails = RegistrationDetails.Empty;
                    }

                    // If there is no reference plane, dont actually load the tiles
                    // for registration, but still do the 'ClearStitchingDataStore' to ensure
                    // that we clear the 'loaded' state of the tile layer, which may also have empty tiles.
                    if (tileLayer.ReferencePlane >= 0)
                    {
                        foreach (TileData tileData in tileLayer.Tiles)
                        {
                            // SOFTWARE-33, also ensure we have reg image file in the case that nothing has
                            // been acquired with the registration channel.
                            
                            if (tileData.Acquired && !string.IsNullOrEmpty(tileData.GetImageFilename(registrationChannelIndex, tileLayer.ReferencePlane,tileLayer.TimeFrames - 1)))
                            {
                                this.RegisterTile(tileData, this.projectService.CurrentProject.FileSystemLocation, registrationChannelIndex, stitchingPreset);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enqueues a tile layer for registration.  If the information exists, the tile layer will not be reregistered.
        /// </summary>
        /// <param name="tileData">The TileData to be registered.</param>
        /// <param name="projectLocation">The location of the parent PerseusProject (obtained from the ProjectWatcher).</param>
        public void RegisterTile(TileData tileData, string projectLocation, int channelIndex, StitchingProfile stitchingPreset)
        {
            if (this.tileRegistrar != null)
            {
                this.tileRegistrar.EnqueueRegisterTile(tileData, projectLocation, channelIndex, stitchingPreset);
            }
        }

        /// <summary>
        /// Returns the data store for stitching, creating a new one, if it does not exist.
        /// </summary>
        /// <param name="tileLayer"></param>
        /// <returns></returns>
        public StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectLocation, bool createIfNotPresent)
        {
            // The override is resolved first, so a layer with an override reads the other layer's
            // registration.
            return this.dataStoreManager.GetStitchData(this.ResolveRegistrationOverrideLayer(tileLayer), projectLocation, createIfNotPresent);
        }

        /// <summary>
        /// Saves the data store for stitching.
        /// </summary>
        /// <param name="tileLayer"></param>
        public void SaveStitchingDataStore(StitchingDataStore stitchingData, TileLayer tileLayer, string projectLocation)
        {
            this.dataStoreManager.SaveStitchData(tileLayer, projectLocation, stitchingData);
        }

        /// <summary>
        /// Removes the tile registration file, and resets the TileLayer to the not registered state.  Does nothing
        /// if the TileLayer is not registered.
        /// </summary>
        /// <param name="tileLayer"></param>
        public void ClearStitchingDataStore(TileLayer tileLayer, string projectLocation)
        {
            if (this.tileRegistrar != null)
            {
                // Must stop registration or else it may be writing the file and then we cannot delete it.
                this.tileRegistrar.DequeueRegisterTiles(tileLayer);
            }

            // Can only delete registration if there is no override layer...
            if (!tileLayer.RegistrationOverrideLayer.HasValue)
            {
                this.dataStoreManager.DeleteStitchData(tileLayer, projectLocation);
            }
        }

        /// <summary>
        /// Stops registration on a specific TileLayer in the background.
        /// </summary>
        /// <param name="tileLayer"></param>
        public void StopRegistration(TileLayer tileLayer)
        {
            this.tileRegistrar?.DequeueRegisterTiles(tileLayer);
        }

        /// <summary>
        /// Begins the process of applying the interpolation to a TileLayer once again.
        /// (Can be useful if the initial TileRegistration is flawed).
        /// </summary>
        public void Reoptomize(TileLayer tileLayer, string projectLocation)
        {
            // The data store is created if it is missing, so this always has a store to work on.
            StitchingDataStore dataStore = this.dataStoreManager.GetStitchData(tileLayer, projectLocation, true);

            lock (dataStore.SyncObject)
            {
                TileOptomizer.Reoptomize(tileLayer, dataStore, null);
            }
        }

        public void Cancel()
        {
            // The service's own operation is aborted only in states where a stitch is running on
            // it. In every other state only the flag is set, and it is checked at the next wait.
            if(this.State == StitchingState.Stitching
                || this.State == StitchingState.Exporting
                || this.State == StitchingState.Finalizing)
            {
                this.stitchingCancelled.Set();
                this.stitchingService.Outbound.AbortCurrentOperation();
            }
            else
                this.stitchingCancelled.Set();
        }

        #region IWorker Members

        public StitchingState State
        {
            get { return this.state; }
        }

        public event EventHandler<StateChangedEventArgs> StateChanged;

        protected void UpdateState(StitchingState newState)
        {
            this.UpdateState(newState, null);
        }

        protected void UpdateState(StitchingState newState, Exception ex)
        {
            this.state = newState;
            EventHandler<StateChangedEventArgs> handler = this.StateChanged;
            if (handler != null)
            {
                var e = new StateChangedEventArgs { State = newState };
                if (ex != null)
                {
                    e.Exception = ex;
                }
                handler(this, e);
            }
        }

        private StitchingState state = StitchingState.Ready;

        #endregion

        #region IWorker

        public Percentage Progress
        {
            get { return this.progress; }
            private set
            {
                if (!object.ReferenceEquals(value, this.progress))
                {
                    this.progress = value;
                    this.OnProgressChanged();
                }
            }
        }


        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        protected void OnProgressChanged()
        {
            this.ProgressChanged?.Invoke(this, new ProgressChangedEventArgs {Progress = this.Progress});
        }

        private Percentage progress = new Percentage(0.0);


        #endregion

        #region IRegistration

        public event EventHandler RegistrationSuccessiveErrors;

        #endregion

        #region ICancelable

        /// <summary>
        /// The GUI will attach to this event to be notified when the activity description has changed.
        /// </summary>
        public event EventHandler<CurrentActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;

        public string CurrentActivityDescription
        {
            get { return this.currentActivityDescription; }
            private set
            {
                if (value != this.currentActivityDescription)
                {
                    this.currentActivityDescription = value;
                    this.OnCurrentActivityDescriptionChanged();
                }
            }
        }

        private string currentActivityDescription = string.Empty;
        #endregion IWorker

        /// <summary>
        /// This event is raised when the StitchingService is done.
        /// </summary>
        public event EventHandler<StitchingCompletedEventArgs> StitchingCompleted;

        protected void OnCurrentActivityDescriptionChanged()
        {
            this.CurrentActivityDescriptionChanged?.Invoke(this,
                new CurrentActivityDescriptionChangedEventArgs { CurrentActivityDescription = this.CurrentActivityDescription });
        }

        /// <remarks>
        ///     Created under ticket [ET325].<br/>
        ///     Returns the expected sizes for both the Original and the Fit2Page formats (if required)<br/>
        ///     Here we just need the underlying stitching datastore with the stitching positions (tile set)
        /// <list type="number">
        /// <listheader>
        /// <description>Setps for stitching to Tiff:</description>
        /// </listheader>
        /// <item><description>Call a method in StitchingDataStoreManager and read the stitching data from the stitching data file (by serialization). Store it into a StitchingDataStore object.</description></item>
        /// <item><description>Get the TileSet object from the StitchingDataStore object.</description></item>
        /// <item><description>Instantiate a CanvasAnalyzer with the TileSet.</description></item>
        /// <item><description>Get the full stitching area from the CanvasAnalyser using GetFullStitchingArea property of the Canvasanalyzer that returns Rectangle (System.Drawing).</description></item>
        /// <item><description>Get the size of the rectangle using Size property of the returned Rectangle. </description></item>
        /// </list>
        /// </remarks>
        /// <param name="cropped">Indicates whether the size needs to be calculated for a cropped output or a non-cropped output.</param>
        public Size GetStitchedSize(TileLayer tileLayer, TileLayerSelection tileLayerSelection, bool cropped)
        {
            // TFS:29767 - accessing the registration itself here.
            // These can come from a registration override layer.
            // We don't ever need (and never called for) anything but the registration data. If a non-stitch
            // image filename is required, then the stitch manager must create the related layer and invoke this with 
            // the TileLayer that contains the registration data, NOT the stitch related TileLayer.

            var data = this.GetStitchingDataStore(tileLayer, this.projectService.CurrentProject.FileSystemLocation, false);
            CanvasAnalyzer canvasAnalyzer;

            // The selection bounds the subset by min and max row and column. Without a selection
            // the whole tile set is measured.
            if (tileLayerSelection != null)
            {
                canvasAnalyzer = new CanvasAnalyzer(data.TileSet.CreateSubSet(
                    tileLayerSelection.MinRow, tileLayerSelection.MinColumn, 
                    tileLayerSelection.MaxRow, tileLayerSelection.MaxColumn));
            }
            else
            {
                canvasAnalyzer = new CanvasAnalyzer(data.TileSet);
            }

            var stitchedSize = cropped
                ? canvasAnalyzer.GetCroppedStitchingArea()
                : canvasAnalyzer.GetFullStitchingArea();
            return stitchedSize.Size;
        }

        public ImageFormat[] GetSupportedOutputImageFormats(Size stitchedSize, Media.PixelFormat pixelFormat)
        {
            bool canStitchToTiff = CanStitchToTiff(stitchedSize.Width, stitchedSize.Height, pixelFormat.BitsPerPixel);

            var imageFormats = new List<ImageFormat>();

            // TIFF is offered only within the size limit. Raw is always offered.
            if (canStitchToTiff)
            {
                imageFormats.Add(ImageFormat.Tiff);
            }

            // Raw is the fallback for when we cannot stitch to tiff
            imageFormats.Add(ImageFormat.Raw);

            return imageFormats.ToArray();
        }


        public bool CanStitchToTiff(Size outputSize, Media.PixelFormat outputPixelFormat)
        {
            return CanStitchToTiff(outputSize.Width, outputSize.Height, outputPixelFormat.BitsPerPixel);
        }

        public bool CanStitchToTiff(int width, int height, int bitsPerPixel)
        {
            // The product is computed in long, so 40000 x 30000 pixels do not overflow int. With
            // 24 bits per pixel that is 3 bytes, so 40000 x 30000 x 3 = 3,600,000,000 bytes, which
            // exceeds the default limit of 2,147,483,647 and rules out TIFF. bitsPerPixel / 8 is
            // integer division, so 12 bits per pixel counts as 1 byte and 7 counts as 0.
            return (ulong)((long)width * (long)height * (bitsPerPixel / 8)) <= this.maxTiffSizeInBytes;
        }

        public RecommendedStitchingOptions GetRecommendedStitchingOptions(TileLayer tileLayer, string projectLocation)
        {
            // With a full area of 1000 x 800 and a cropped area of 850 x 700, both sides reach 80%
            // (800 and 640), so Registration is recommended as well.
            const double tileRasterizationRecommendSizeThreshold = 0.8; // 80% of the stitching area seems to be a reasonable threshold to most users

            var recommendedOptions = RecommendedStitchingOptions.NoRecommendation;

            // With no registration data, NoRecommendation is returned. Otherwise TileRasterization
            // is always included.
            var stitchingData = this.dataStoreManager.GetStitchData(tileLayer, projectLocation, false);
            if (stitchingData == null)
            {
                return recommendedOptions; // Registration not available yet.
            }

            recommendedOptions |= RecommendedStitchingOptions.TileRasterization;

            var canvasAnalyzer = new CanvasAnalyzer(stitchingData.TileSet);
            var fullStitchingArea = canvasAnalyzer.GetFullStitchingArea();
            var croppedStitchingArea = canvasAnalyzer.GetCroppedStitchingArea();

            // Tile registration cannot stitch sparse tiles, so if the size of the cropped stitching area drops below the threshold, the user
            // should be recommended to use tile rasterization instead
            if (croppedStitchingArea.Height >= fullStitchingArea.Height * tileRasterizationRecommendSizeThreshold &&
                croppedStitchingArea.Width >= fullStitchingArea.Width * tileRasterizationRecommendSizeThreshold)
            {
                recommendedOptions |= RecommendedStitchingOptions.Registration;
            }

            return recommendedOptions;
        }

        public IRegistrationWatcher CreateRegistrationWatcher(TileLayer tileLayer)
        {
            return new RegistrationWatcher(this.tileRegistrar, this.tileOptomizer, tileLayer.Guid);
        }

        #region Helper Class(es)

        private class StitchingResults
        {
            public StitchingParameters Parameters
            {
                get;
                set;
            }

            public Position Origin
            {
                get;
                set;
            }

            public Angle Rotation
            {
                get;
                set;
            }

            public bool Success
            {
                get;
                set;
            }
        }

        #endregion

        private void ClearCache()
        {
            lock (this.keys)
            {
                foreach (IDisposable disposable in this.keys.Values)
                {
                    // A LayerTileLockService has its locks cleared before it is disposed. Other
                    // keys are only disposed.
                    var locktileservices = disposable as LayerTileLockService;
                    locktileservices?.ClearLocks();

                    disposable.Dispose();
                }

                this.keys.Clear();
            }
        }

        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Both workers are stopped before either is disposed, so neither is disposed
                    // while the other still feeds it.
                    this.tileRegistrar?.Stop();
                    this.tileOptomizer?.Stop();

                    if (this.tileRegistrar != null)
                    {
                        this.tileRegistrar.Dispose();
                        this.tileRegistrar = null;
                    }

                    if (this.tileOptomizer != null)
                    {
                        this.tileOptomizer.Dispose();
                        this.tileOptomizer = null;
                    }

                    if (this.stitchingService?.Channel != null)
                    {
                        // Quit is sent only if a channel exists, which is only while a stitch run
                        // holds the proxy.
                        SendQuitToService();
                    }
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Entry point for stitching thread
        private void StitchInternal(object stateInfo)
        {
            // Indicate that the tile layer is currently being stitched

            lock (this.stitchingTileLayers)
            {
                // Registering the layer as stitching before any work starts makes
                // UpdateTileLayerBlocking take the write lock for the whole run.
                this.stitchingTileLayers.Add(((StitchingParameters)stateInfo).TileLayer);
                this.OnTileLayerStitchingBegin(((StitchingParameters)stateInfo).TileLayer);
            }

            TileSet tileSet = null;
            // Success starts false and is set only after the service reports success, so any early
            // exception reaches OnStitchFinished as a failure.
            var results = new StitchingResults { Parameters = (StitchingParameters)stateInfo, Success = false, Origin = Position.Empty, Rotation = Angle.Empty };

            try
            {
                var info = (StitchingParameters)stateInfo;

                // Each stitch run creates a new service proxy through the factory, with the
                // progress, state and completion handlers attached.
                this.stitchingService = this.ConnectStitchingService(new StitchParameters());

                List<StitchingChannel> channels;

                // --- Fix for ET legacy layers - single layer format
                if (info.ImageFormat == ImageFormat.Pyramid)
                {
                    //all the information will be stored in the tile layers
                    channels = new List<StitchingChannel>();

                    // The range is expanded only when plane or time is negative. Each (frame,
                    // plane) pair gets its own set of channels, each in its own pyramid folder.
                    if (info.PlaneIndex < 0 || info.TimeFrame < 0)
                    {
                        int firstPlaneIndex;
                        int lastPlaneIndex;

                        // A plane index at or above FirstPlaneIndex selects that single plane.
                        // Anything lower selects every plane from FirstPlaneIndex to
                        // FirstPlaneIndex + Planes - 1. For example, FirstPlaneIndex 0 with Planes
                        // 3 gives planes 0..2.
                        if (info.PlaneIndex >= info.TileLayer.FirstPlaneIndex)
                        {
                            firstPlaneIndex = info.PlaneIndex;
                            lastPlaneIndex = info.PlaneIndex;
                        }
                        else
                        {
                            firstPlaneIndex = info.TileLayer.FirstPlaneIndex;
                            lastPlaneIndex = info.TileLayer.FirstPlaneIndex + info.TileLayer.Planes - 1;
                        }

                        int firstTimeIndex;
                        int lastTimeIndex;

                        // A time frame of -1 expands to every frame from 0 to TimeFrames - 1.
                        if (info.TimeFrame >= 0)
                        {
                            firstTimeIndex = info.TimeFrame;
                            lastTimeIndex = info.TimeFrame;
                        }
                        else
                        {
                            firstTimeIndex = 0;
                            lastTimeIndex = info.TileLayer.TimeFrames - 1;
                        }

                        for (int frame = firstTimeIndex; frame <= lastTimeIndex; frame++)
                        {
                            for (int plane = firstPlaneIndex; plane <= lastPlaneIndex; plane++)
                            {
                                var newchannels = StitchingDataStoreManager.GenerateStitchingChannels(info.TileLayer, plane, frame, info.TileLayerSelection, this.histogramService);
                                for (int i = 0; i < info.TileLayer.ChannelDefinitions.Count; i++)
                                {
                                    newchannels[i].TargetFilename = info.TargetFilename + "\\" + this.imagePyramidManager.GetPyramidFolderName(frame, plane, i);
                                }
                                channels.AddRange(newchannels);
                            }
                        }
                    }
                    else
                    {
                        // With both plane and time given, the folder names always use frame 0 and
                        // plane 0 whatever was requested, so each export holds one pyramid per
                        // channel.
                        var newchannels = StitchingDataStoreManager.GenerateStitchingChannels(info.TileLayer, info.PlaneIndex, info.TimeFrame, info.TileLayerSelection, this.histogramService);
                        for (int i = 0; i < info.TileLayer.ChannelDefinitions.Count; i++)
                        {
                            newchannels[i].TargetFilename = info.TargetFilename + "\\" + this.imagePyramidManager.GetPyramidFolderName(0, 0, i);
                        }
                        channels .AddRange(newchannels);
                    }
                }
                // -- For MultiTargetFileName Option we need to set the information per Channels
                else
                {
                    channels = StitchingDataStoreManager.GenerateStitchingChannels(info.TileLayer, info.PlaneIndex, info.TimeFrame, info.TileLayerSelection, this.histogramService);

                    if (info.ImageFormat == ImageFormat.Tiff)
                    {
                        // If the extension of the filename is .ome then save only one OME file with all the channels
                        if (string.Compare(Path.GetExtension(Path.GetFileNameWithoutExtension(info.TargetFilename)), ".ome", true) == 0)
                        {
                            for (int i = 0; i < info.TileLayer.ChannelDefinitions.Count; i++)
                            {
                                channels[i].TargetFilename = info.TargetFilename;
                            }
                        }
                        else if (info.Flattened)
                        {
                            for (int i = 0; i < info.TileLayer.ChannelDefinitions.Count; i++)
                            {
                                channels[i].TargetFilename = info.TargetFilename;
                            }
                        }
                        else
                        {
                            // This branch names one .tif file per channel, so the output is
                            // explicitly not flattened.
                            info.Flattened = false;
                            var folder = Path.GetDirectoryName(info.TargetFilename);
                            var baseFilename = Path.GetFileNameWithoutExtension(info.TargetFilename);

                            char[] invalidChars = Path.GetInvalidFileNameChars();
                            if (info.TileLayer.ChannelDefinitions.Count > 1)
                            {
                                for (int i = 0; i < info.TileLayer.ChannelDefinitions.Count; i++)
                                {
                                    ChannelGroup channelGroup = null;
                                    if (info.TileLayer.ChannelDefinitions[i].GroupGuid != System.Guid.Empty)
                                    {
                                        channelGroup = info.TileLayer.ChannelGroups.FirstOrDefault((ChannelGroup g) => { return (g.Guid == info.TileLayer.ChannelDefinitions[i].GroupGuid); });
                                    }
                                    string tiffFile;
                                    if (channelGroup != null)
                                    {
                                        // For example, base "scan", group "Fluor" and channel
                                        // "GFP" give "scan_Fluor_GFP.tif".
                                        tiffFile = baseFilename + "_" + channelGroup.DisplayName + "_" + info.TileLayer.ChannelDefinitions[i].DisplayName + ".tif";
                                    }
                                    else
                                    {
                                        tiffFile = baseFilename + "_" + info.TileLayer.ChannelDefinitions[i].DisplayName + ".tif";
                                    }

                                    //make sure filename does not contain any of the bad charactor 
                                    //in order to support German language
                                    if (tiffFile.Any(c => invalidChars.Contains(c)))
                                    {
                                        foreach (var c in tiffFile)
                                        {
                                            if (invalidChars.Contains(c))
                                            {
                                                tiffFile = tiffFile.Replace(c, '_');
                                            }
                                        }
                                    }

                                    channels[i].TargetFilename = Path.Combine(folder, tiffFile);
                                }
                            }
                            else
                            {
                                // A single-channel layer writes base + ".tif" with no channel
                                // suffix.
                                channels[0].TargetFilename = Path.Combine(folder, baseFilename + ".tif");
                            }
                        }
                    }
                    else if (info.ImageFormat == ImageFormat.Raw)
                    {
                        var folder = Path.GetDirectoryName(info.TargetFilename);
                        var baseFilename = Path.GetFileNameWithoutExtension(info.TargetFilename);

                        for (int i = 0; i < info.TileLayer.ChannelDefinitions.Count; i++)
                        {
                            ChannelGroup channelGroup = null;
                            if (info.TileLayer.ChannelDefinitions[i].GroupGuid != System.Guid.Empty)
                            {
                                channelGroup = info.TileLayer.ChannelGroups.FirstOrDefault((ChannelGroup g) => { return (g.Guid == info.TileLayer.ChannelDefinitions[i].GroupGuid); });
                            }

                            if (channelGroup != null)
                            {
                                // Raw files are numbered by channel index, not by display name.
                                // Channel 0 in group "Fluor" gives "scan_Fluor_0.raw", and an
                                // ungrouped channel gives "scan_0.raw".
                                channels[i].TargetFilename = Path.Combine(folder, baseFilename + "_" + channelGroup.DisplayName +"_" + i.ToString() + ".raw");
                            }
                            else
                            {
                                channels[i].TargetFilename = Path.Combine(folder, baseFilename + "_" + i.ToString() + ".raw");
                            }
                            
                        }
                    }
                    else
                    {
                        // Any other format sends every channel to the same target path.
                        for (int i = 0; i < info.TileLayer.ChannelDefinitions.Count; i++)
                        {
                            channels[i].TargetFilename = info.TargetFilename;
                        }
                    }
                }
                // --- Fix for ET legacy layers - single layer format end

                // now, with positions being calculated within 'Rendario.Stitching', we need to re-calculate them ourselves
                // and potentially (and inefficiently) create separate copies of the TileSet, so that the stitched layout
                // in the project always matches the positions that we pass over the service channel.

                // Open the file
                // DO NOT pass in the calculator factory here - real stitching always uses the mutli-pass algo.
                TileLayer registrationLayer = this.ResolveRegistrationOverrideLayer(info.TileLayer);
                StitchingDataStore dataStore = this.dataStoreManager.GetStitchData(registrationLayer, info.ProjectLocation, true);
                TileRegistrationCollection registrations;

                // Everything that reads the data store is done under its SyncObject, so
                // registration and optimisation cannot change the tile set while it is being
                // copied or subset.
                lock (dataStore.SyncObject)
                {
                    if (registrationLayer == info.TileLayer)
                    {
                        // _not_ using an override layer, copy and reuse the tile set
                        tileSet = dataStore.TileSet;
                    }
                    else
                    {
                        // sub select from all tiles and compute the new positions 
                        tileSet = CreateTileSetCopy(info, dataStore.TileSet);
                    }

                    registrations = dataStore.Registrations;

                    // Remove sparse tiles
                    StripSparseTiles(tileSet, registrations, info.TileLayer);

                    // Create a subset if an area to stitch has been specified
                    if (info.TileLayerSelection != null)
                    {
                        tileSet = tileSet.CreateSubSet(info.TileLayerSelection.MinRow, info.TileLayerSelection.MinColumn, info.TileLayerSelection.MaxRow, info.TileLayerSelection.MaxColumn);
                        registrations =
                            registrations.CreateSubCollection(info.TileLayerSelection.MinRow, info.TileLayerSelection.MinColumn, info.TileLayerSelection.MaxRow, info.TileLayerSelection.MaxColumn);
                    }

                    // Now, if we've been asked to, re-calculate the positions, but do so using copies from above...
                    if (info.UseCalculatedPositions)
                    {
                        // Cloning before Reoptomize keeps the recalculated positions out of the
                        // data store. Only the copies sent to the service change.
                        registrations = registrations.Clone();      // Clone the registrations so they are not modified on disk
                        tileSet = tileSet.CreateCopy();             // Clone the tile set so the TileSet is not modified on disk

                        // These registrations may be flagged as invalid due to requiring interpolation.
                        // For stitching, all registrations are considered valid
                        foreach (TileRegistration registration in registrations)
                        {
                            // Registrations that would be marked invalid and need interpolation
                            // are forced valid, so Reoptomize uses every measured offset.
                            registration.IsValid = true;
                        }

                        TileOptomizer.Reoptomize(tileSet, registrations, null);
                    }
                }

                // We need to calc the stitched origin, and possibly correct it, based on the image 
                // correlation size. When the user specifies Tile X0,Y0 for TileLayer Origin, the Origin should
                // be lover left of the tile.  As the tile overlaps change, so does our position. Not to mention...
                // cropping. So we need to figure out the new lower left area of all of the stitched images minus overlaps.
                // Thus, we compute how much the origin should be offset (based on cropping), get a geometry rect pivoted
                // about the stitch origin, and apply the layer rotation to it. This will give us the result to put in the layer.
                Position stitchOrigin = info.TileLayer.Origin;
                double targetImageWidth;
                double targetImageHeight;
                // The origin and physical size are only recomputed when the stitched grid differs
                // from the whole layer. That happens after a selection or a sparse strip changes
                // the row or column count, or when the set is sparse. Otherwise the layer's own
                // origin and total field widths are used unchanged.
                if (tileSet.Columns != info.TileLayer.Columns || 
                    tileSet.Rows != info.TileLayer.Rows ||
                    tileSet.IsSparse)
                {
                    TileRangeIndex range = TileRangeIndex.FromTiles(tileSet.Tiles);
                    // These are index spans, not counts. Tiles in columns 2..5 give cols = 3, so
                    // the width adds three overlap-reduced steps plus one full tile.
                    int rows = range.MaxRow - range.MinRow;
                    int cols = range.MaxColumn - range.MinColumn;

                    // For example, 10% horizontal overlap, TileHfw = 100 µm and cols = 3 give 0.9
                    // x 100 x 3 + 100 = 370 µm.
                    targetImageWidth = 
                        (1 - (info.TileLayer.OverlapHorizontal.RawValue * 0.01)) *
                        info.TileLayer.TileHfw.GetValue(LinearUnit.Meters) * cols +
                        info.TileLayer.TileHfw.GetValue(LinearUnit.Meters);

                    targetImageHeight = 
                        (1 - (info.TileLayer.OverlapVertical.RawValue * 0.01)) * 
                        info.TileLayer.TileVfw.GetValue(LinearUnit.Meters) * rows +
                        info.TileLayer.TileVfw.GetValue(LinearUnit.Meters);

                    // This is the distance in meters from the layer's first column or row to the
                    // first tile in the stitched range, stepping by the overlap-reduced tile size.
                    // With range.MinColumn = 2, 10% overlap and 100 µm tiles it is 0.9 x 100 x 2 =
                    // 180 µm.
                    var centerlessx = 
                        (1 - (info.TileLayer.OverlapHorizontal.RawValue * 0.01)) * 
                        info.TileLayer.TileHfw.GetValue(LinearUnit.Meters) * range.MinColumn;
                    var centerlessy = 
                        (1 - (info.TileLayer.OverlapVertical.RawValue * 0.01)) *
                        info.TileLayer.TileVfw.GetValue(LinearUnit.Meters) * range.MinRow;

                    // The layer origin is treated as the centre of the full layer. X moves left by
                    // half the total width, then right by the offset and half the new width,
                    // giving the centre of the stitched sub-area. Y uses the opposite signs
                    // because rows advance towards smaller stage Y.
                    var point = new Point
                                    {
                                        X = info.TileLayer.Origin.X.Value - (0.5 * info.TileLayer.TotalHfw.GetValue(LinearUnit.Meters)) + centerlessx + (0.5 * targetImageWidth),
                                        Y = info.TileLayer.Origin.Y.Value + (0.5 * info.TileLayer.TotalVfw.GetValue(LinearUnit.Meters)) - centerlessy - (0.5 * targetImageHeight)
                                    };

                    // The centre is computed in the unrotated frame and then rotated about the
                    // layer origin by the layer rotation, so the stored origin matches a rotated
                    // layer. A null rotation counts as 0 degrees.
                    var matrix = new Media.Matrix();
                    
                    matrix.RotateAt(info.TileLayer.LayerRotation?.GetValue(AngleUnit.Degrees) ?? 0.0, 
                                    info.TileLayer.Origin.X.Value, 
                                    info.TileLayer.Origin.Y.Value);

                    point = matrix.Transform(point);

                    stitchOrigin.X = new Rendario.Common.Quantities.Length(point.X);
                    stitchOrigin.Y = new Rendario.Common.Quantities.Length(point.Y);
                }
                else
                {
                    targetImageWidth = info.TileLayer.TotalHfw.GetValue(LinearUnit.Meters);
                    targetImageHeight = info.TileLayer.TotalVfw.GetValue(LinearUnit.Meters);
                }

                results.Origin = stitchOrigin;
                results.Rotation = info.TileLayer.LayerRotation;


                // This is the physical size of one pixel in meters. A 100 µm tile field scanned at
                // 1000 pixels gives 1e-7 m, which is 0.1 µm per pixel.
                double pixelWidth = info.TileLayer.TileHfw.GetValue(LinearUnit.Meters) / info.TileLayer.ScanResolution.Width;
                double pixelHeight = info.TileLayer.TileVfw.GetValue(LinearUnit.Meters) / info.TileLayer.ScanResolution.Height;

                var options = new StitchingOptions
                {
                    AfterManualIntervention = true,
                    EnableBlending = info.BlendTiles,
                    EnableCropping = info.CropImage,
                    EnableScaleBar = info.EnableScaleBar,
                    NormalizeBrightness = info.NormalizeBrightness,
                    PhysicalWidth = targetImageWidth,
                    PhysicalHeight = targetImageHeight,
                    PixelWidth = pixelWidth,
                    PixelHeight = pixelHeight,
                    ImagePixelWidth = info.TargetImagePixelWidth,
                    Flattened = info.Flattened,
                    Channels = channels.ToArray(),
                    RealNumChannels = info.TileLayer.ChannelDefinitions.Count,   // Fix for ET backlash - can't use padded with 1024
                    CalculateHistograms = info.TileLayerSelection != null
                };

                if (info.CustomSize.HasValue)
                {
                    options.CustomSize = new Rendario.Stitching.ServiceClient.Size
                        {
                            width = info.CustomSize.Value.Width,
                            height = info.CustomSize.Value.Height
                        };
                }

                // Perform the stitching
                this.CurrentActivityDescription = "Stitching...";
                this.stitchingCompleted.Reset();

                // A cancel requested before the service call starts is honoured here, so
                // StitchImages is never sent.
                if (this.stitchingCancelled.WaitOne(0))
                {
                    throw new OperationCanceledException();
                }

                this.stitchingService.Outbound.StitchImages(tileSet, registrations, info.ImageFormat.ToStitchedFileFormat(), options);

                // WaitAny returns the lowest signalled index. If cancel and completion are both
                // set, index 0 wins and the run is treated as cancelled.
                if(WaitHandle.WaitAny(new WaitHandle[]{stitchingCancelled, stitchingCompleted }) == 0)
                {
                    throw new OperationCanceledException();
                }

                // stitchingCompleted is set in stitchingService_StitchingCompleted right after
                // imageStitchingResults is assigned. This loop polls once per second until that
                // field is non-null after the wait. It ends only when the field is set.
                while (this.imageStitchingResults == null)
                {
                    // Wait until the result is ready
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }

                if (this.imageStitchingResults.OperationResults.ExceptionMessage != null)
                {
                    throw new Exception("Error encountered during stitching: " + this.imageStitchingResults.OperationResults.ExceptionMessage);
                }

                // Copy tile image metadata to stitched output
                if (info.ImageFormat == ImageFormat.Tiff)
                {
                    var stagePos = new Point(info.TileLayer.StagePosition.X.Value, info.TileLayer.StagePosition.Y.Value);
                    // Metadata is taken from the first tile that has an image path and is written
                    // to every output file. The break stops after that single tile.
                    foreach (var tile in tileSet.Tiles)
                    {
                        if (tile != null && !string.IsNullOrEmpty(tile.ImageFileFullPath))
                        {
                            // Copy metadata to each stitched output file
                            foreach (var multiTargetFile in this.imageStitchingResults.MultiTargetFilenames)
                            {
                                this.metadataService.CopyImageMetadataWithParameters(tile.ImageFileFullPath, multiTargetFile, new Size(imageStitchingResults.TargetImageWidth, imageStitchingResults.TargetImageHeight), new Point(options.PixelWidth, options.PixelHeight), stagePos, this.CreateTileLayerMetadata(info.TileLayer));
                            }
                            
                            break;
                        }
                    }
                }

                // Disconnect from service
                this.SendQuitToService();

                // Success
                results.Success = this.imageStitchingResults.Success;
                if (!results.Success)
                {
                    throw new Exception("Unknown error.");
                }

                this.UpdateState(StitchingState.Ready);
            }
            catch (OperationCanceledException)
            {
                // The service is asked to quit, and the state returns to Ready rather than Error,
                // so a cancel is not reported as a failure.
                this.SendQuitToService();
                this.UpdateState(StitchingState.Ready);
            }
            catch (Exception exc)
            {
                Log.Error("Exception during stitching", exc);   // There are quite a few possible exceptions here - so logging at this level
                this.UpdateState(StitchingState.Error, exc);
                this.SendQuitToService();
                // After a failure the channel is aborted as well as sent Quit, because Quit is
                // only attempted on an Opened channel and its own errors are swallowed.
                this.stitchingService?.Channel?.Abort();
            }
            finally
            {
                // The proxy reference is cleared on every path. Cancel() dereferences
                // stitchingService while the state is Stitching, Exporting or Finalizing, so those
                // states must not outlive this point.
                this.stitchingService = null;

                // Notify main thread on the main thread, as part of a unified interface with the regular stitching manager
                this.mainThreadDispatcher.Invoke(
                    new Action<TileLayer, TileSet, StitchingResults>(this.OnStitchFinished),
                    DispatcherPriority.Normal,
                    ((StitchingParameters)stateInfo).TileLayer,
                    tileSet,
                    results);
            }

            // This runs outside the try/finally, so it depends on the finally block above
            // completing without throwing. Until it runs, UpdateTileLayerBlocking keeps the layer
            // locked.
            lock (this.stitchingTileLayers)
            {
                this.stitchingTileLayers.Remove(((StitchingParameters)stateInfo).TileLayer); // mark this tile layer as no longer stitching

                this.OnTileLayerStitchingEnd(((StitchingParameters)stateInfo).TileLayer); // notify of end of stitching job
            }
        }

        private void SendQuitToService()
        {
            try
            {
                // Quit is sent only over an Opened channel. Any exception is ignored because the
                // run is already being abandoned.
                if (this.stitchingService != null &&
                    this.stitchingService.Outbound != null &&
                    this.stitchingService.Channel.State == CommunicationState.Opened)
                {
                    this.stitchingService.Outbound.Quit();
                }
            }
            catch (Exception)
            {
                // We're abandoning any further progress.
            }
        }


        private static TileSet CreateTileSetCopy(StitchingParameters info, TileSet sourceTileSet)
        {
            var tileSet = new TileSet(sourceTileSet.Rows, sourceTileSet.Columns, sourceTileSet.OverlapX, sourceTileSet.OverlapY, sourceTileSet.TileSize);
            tileSet.TileImageFolder = info.TileLayer.GetTilesLocation(info.ProjectLocation);

            // Copy out our tiles...
            foreach (TileData tileData in info.TileLayer.Tiles)
            {
                //the timeframe is set to the last timeframe index
                StitchingDataStoreManager.AddOrUpdateTile(tileSet, tileData, info.ProjectLocation, 0, info.PlaneIndex, info.TimeFrame);
            }

            return tileSet;
        }

        #region Finished on Main Thread

        // Notification for when stitching completes. We need to make changes to the project...
        private void OnStitchFinished(TileLayer tileLayer, TileSet tileSet, StitchingResults results)
        {
            var p = results.Parameters;
            if (results.Success)
            {
                // Without import the event carries no pyramid layer, only the target path.
                if (!p.ImportPyramidToProject)
                {
                    this.StitchingCompleted?.Invoke(this, new StitchingCompletedEventArgs(Adapters.CreateAdapter(p.TileLayer), null, p.TargetFilename));
                    return;
                }

                // If the tile layer is no longer in the project, no layer is created and
                // StitchingCompleted is not raised.
                var tileLayerGroup = this.projectService.CurrentProject.FindOwnerGroup(p.TileLayer, false);
                if (tileLayerGroup == null)
                {
                    // TileLayer has been removed from the project. Nothing to do here...
                    return;
                }

                // The second argument is true for every format except Pyramid, that is, when the
                // output is a TIFF or raw file rather than a pyramid folder.
                var pyramidLayer = new ImagePyramidLayer(Path.GetFileName(p.TargetFilename), p.ImageFormat != ImageFormat.Pyramid);
                pyramidLayer.PyramidAsSource = true;

                this.projectService.CurrentProject.AssignUniqueLayerName(tileLayerGroup, pyramidLayer, false);

                pyramidLayer.AdditiveOpacity = p.TileLayer.AdditiveOpacity;

                var pyramid = this.imagePyramidManager.ImportPyramid(pyramidLayer);
                // A null pyramid means the import was cancelled. The layer was never inserted into
                // the project, so there is nothing to undo.
                if (pyramid == null)
                {
                    // has been cancelled..
                    return;
                }

                try
                {
                    // Set layer physical width/height
                    pyramidLayer.HorizontalFieldWidth = pyramid.PhysicalSize.Width;
                    pyramidLayer.VerticalFieldWidth = pyramid.PhysicalSize.Height;
                    pyramidLayer.StagePosition = results.Origin;
                    pyramidLayer.LayerRotation = results.Rotation;

                    // Any stitched result is treated as aligned
                    pyramidLayer.IsAligned = true;

                    // A single-plane export gives a one-plane layer. A full export keeps the tile
                    // layer's plane count and opens on its reference plane.
                    if (results.Parameters.PlaneIndex >= 0)
                    {
                        pyramidLayer.NumPlanes = 1;
                    }
                    else
                    {
                        pyramidLayer.NumPlanes = results.Parameters.TileLayer.Planes;
                        if (results.Parameters.TileLayer.ReferencePlane >= 0)
                        {
                            pyramidLayer.CurrentPlane = results.Parameters.TileLayer.ReferencePlane;
                        }
                    }
                    //if time index = -1, stitching all the time frames
                    //if time index >=0, stitching a specific time frame
                    pyramidLayer.NumTimeFrames = results.Parameters.TimeFrame >= 0 ? 1 : results.Parameters.TileLayer.TimeFrames;

                    pyramidLayer.ReferenceChannelIndex = results.Parameters.TileLayer.ReferenceChannelIndex;

                    // Preserve any transforms that may have been set on the image layer prior to stitching.
                    p.TileLayer.TransformHistory.CopyTo(pyramidLayer.TransformHistory);

                    // Channel definitions are matched by index between the pyramid and the tile
                    // layer. Each group Guid is mapped to a freshly copied group, so the pyramid
                    // shares no group objects with the tile layer.
                    if (!p.Flattened)
                    {
                        // if the stitched image is not flattened, we need to preserve the tile layer's channel groups so
                        // that we can assign the pyramid's channel definitions to the correct groups
                        pyramidLayer.ChannelGroups.Clear();

                        // create a mapping for old group guids to the new groups that will be created in the pyramid
                        var converter = new Dictionary<Guid, Guid>();

                        foreach (ChannelGroup group in p.TileLayer.ChannelGroups)
                        {
                            var newGroup = group.Copy();
                            converter.Add(group.Guid, newGroup.Guid);
                            pyramidLayer.ChannelGroups.Add(newGroup);
                        }

                        // now loop through the channel definitions and update their group guids
                        for (int i = 0; i < pyramidLayer.ChannelDefinitions.Count; i++)
                        {
                            var pyramidChannelDef = pyramidLayer.ChannelDefinitions[i];
                            var tileLayerChannelDef = p.TileLayer.ChannelDefinitions[i];

                            if (tileLayerChannelDef.GroupGuid != System.Guid.Empty)
                            {
                                pyramidChannelDef.GroupGuid = converter[tileLayerChannelDef.GroupGuid];
                            }
                            pyramidChannelDef.IsVisible = tileLayerChannelDef.IsVisible;
                        }                        
                    }

                    // Now add the image to the project
                    tileLayerGroup.Layers.Insert(tileLayerGroup.Layers.IndexOf(p.TileLayer) + 1, pyramidLayer);

                    // select the new pyramid layer, that way the RecRegistrationTool views the correct one in Lead
                    this.selectionServiceHandler.Select(pyramidLayer, false);

                    // Hide the tile layer
                    p.TileLayer.Visible = false;

                    //if PlaneIndex is not -1, means we are exporting one specific plane
                    //if PlaneIndex = -1, will export all planes
                    int planeIndex = (results.Parameters.PlaneIndex >= 0) ? results.Parameters.PlaneIndex : pyramidLayer.CurrentPlane;

                    // Copy metadata from the tile layer to the stitched output...
                    this.metadataService.StoreAllLayerMetadata(p.TileLayer.Guid, pyramidLayer.Guid, planeIndex, p.TileLayer.ReferenceChannelIndex);

                    // Attempt to auto align...
                    if (this.Autoalign)
                    {
                        // Need to determine the extents of the selected area in the stitched image...
                        int minColumn = int.MaxValue;
                        int maxColumn = int.MinValue;
                        int minRow = int.MaxValue;
                        int maxRow = int.MinValue;

                        foreach (var tile in tileSet.Tiles)
                        {
                            if (tile.HasPosition)
                            {
                                if (tile.Column < minColumn) { minColumn = tile.Column; }
                                if (tile.Column > maxColumn) { maxColumn = tile.Column; }
                                if (tile.Row < minRow) { minRow = tile.Row; }
                                if (tile.Row > maxRow) { maxRow = tile.Row; }
                            }
                        }

                        // When no tile has a position the minimum stays at int.MaxValue and the
                        // maximum at int.MinValue, so this condition fails and auto alignment is
                        // skipped.
                        if (minColumn <= maxColumn && minRow <= maxRow) // If there are any valid tiles (AND THERE MAY NOT BE IF THE STITCH GRID HAS BEEN SET)
                        {
                            if (minColumn < maxColumn || minRow < maxRow) // Min col == max col && min row == max row implies there is only one valid tile (and hence no alignment)
                            {
                                // Determine the extents of the selection
                                float minX = float.MaxValue;
                                float maxX = float.MinValue;
                                // minColX starts at float.MinValue and tracks the largest X in the
                                // first column, the innermost left edge. minX tracks the smallest
                                // X, the outermost edge. The same pattern holds for the other
                                // three sides.
                                float minColX = float.MinValue;
                                float maxColX = float.MaxValue;
                                float minY = float.MaxValue;
                                float maxY = float.MinValue;
                                float minRowY = float.MinValue;
                                float maxRowY = float.MaxValue;
                                foreach (var tile in tileSet.Tiles)
                                {
                                    if (tile.HasPosition)
                                    {
                                        if (tile.Column == minColumn)
                                        {
                                            if (tile.Position.X > minColX) { minColX = tile.Position.X; }
                                            if (tile.Position.X < minX) { minX = tile.Position.X; }
                                        }
                                        if (tile.Column == maxColumn)
                                        {
                                            if (tile.Position.X < maxColX) { maxColX = tile.Position.X; }
                                            if (tile.Position.X > maxX) { maxX = tile.Position.X; }
                                        }

                                        if (tile.Row == minRow)
                                        {
                                            if (tile.Position.Y > minRowY) { minRowY = tile.Position.Y; }
                                            if (tile.Position.Y < minY) { minY = tile.Position.Y; }
                                        }
                                        if (tile.Row == maxRow)
                                        {
                                            if (tile.Position.Y < maxRowY) { maxRowY = tile.Position.Y; }
                                            if (tile.Position.Y > maxY) { maxY = tile.Position.Y; }
                                        }
                                    }
                                }
                                
                                // Positions are top-left corners in pixels, so adding the tile
                                // size turns the right and bottom values into far edges.
                                maxColX += tileSet.TileSize.Width;
                                maxX += tileSet.TileSize.Width;
                                maxRowY += tileSet.TileSize.Height;
                                maxY += tileSet.TileSize.Height;

                                float winMinX, winMaxX, winMinY, winMaxY;

                                // When cropped, the window uses the innermost edges, matching an
                                // output trimmed to where every row and column has coverage.
                                // Otherwise it uses the outermost edges.
                                if (p.CropImage) // Crop so selection uses minimum extents
                                {
                                    winMinX = minColX;
                                    winMaxX = maxColX;
                                    winMinY = minRowY;
                                    winMaxY = maxRowY;

                                }
                                else // Uncropped, so selection uses maximum extents
                                {
                                    winMinX = minX;
                                    winMaxX = maxX;
                                    winMinY = minY;
                                    winMaxY = maxY;
                                }

                                float winCenterX = (winMinX + winMaxX) / 2;
                                float winCenterY = (winMinY + winMaxY) / 2;

                                // Find the first and the last positioned tile of each row
                                int rowCount = maxRow - minRow + 1;
                                // Arrays are indexed by row - minRow. Rows that have no positioned
                                // tile stay null and are skipped below.
                                Tile[] firstTileInRow = new Tile[rowCount];
                                Tile[] lastTileInRow = new Tile[rowCount];
                                foreach (var tile in tileSet.Tiles)
                                {
                                    if (tile.HasPosition)
                                    {
                                        Tile firstTile = firstTileInRow[tile.Row - minRow];
                                        if (firstTile == null || tile.Column < firstTile.Column)
                                        {
                                            firstTileInRow[tile.Row - minRow] = tile;
                                        }

                                        Tile lastTile = lastTileInRow[tile.Row - minRow];
                                        if (lastTile == null || tile.Column > lastTile.Column)
                                        {
                                            lastTileInRow[tile.Row - minRow] = tile;
                                        }
                                    }
                                }

                                // For each first tile of a row, find the most distant last tile of any row
                                Tile[] furthestTile = new Tile[rowCount];
                                float[] furthestDistance = new float[rowCount];
                                for (int row = minRow; row <= maxRow; row++)
                                {
                                    if (firstTileInRow[row - minRow] != null)
                                    {
                                        var startPosition = firstTileInRow[row - minRow].Position;
                                        for (int otherRow = minRow; otherRow <= maxRow; otherRow++)
                                        {
                                            if (lastTileInRow[otherRow - minRow] != null && lastTileInRow[otherRow - minRow] != firstTileInRow[row - minRow])
                                            {
                                                var endPosition = lastTileInRow[otherRow - minRow].Position;
                                                // This is the squared distance. It is only compared
                                                // with other distances, so the square root is not
                                                // needed.
                                                float distance = (endPosition.X - startPosition.X) * (endPosition.X - startPosition.X) + (endPosition.Y - startPosition.Y) * (endPosition.Y - startPosition.Y);
                                                if (furthestTile[row - minRow] == null || furthestDistance[row - minRow] < distance)
                                                {
                                                    furthestTile[row - minRow] = lastTileInRow[otherRow - minRow];
                                                    furthestDistance[row - minRow] = distance;
                                                }
                                            }
                                        }
                                    }
                                }

                                // The pair of tiles furthest apart gives the first two alignment points
                                float maxDistance = 0f;
                                int bestIndex = -1;
                                // The first-of-row and last-of-row pair with the largest
                                // separation gives the first two alignment points. bestIndex stays
                                // -1 if every distance is 0.
                                for (int row = minRow; row <= maxRow; row++)
                                {
                                    if (furthestTile[row - minRow] != null && furthestDistance[row - minRow] > maxDistance)
                                    {
                                        maxDistance = furthestDistance[row - minRow];
                                        bestIndex = row - minRow;
                                    }
                                }

                                if (bestIndex >= 0)
                                {
                                    Tile tile1 = firstTileInRow[bestIndex];
                                    Tile tile2 = furthestTile[bestIndex];

                                    // Candidates for a third alignment point
                                    var candidates = new List<Tile>();
                                    candidates.AddRange(firstTileInRow.Where(t => t != null && t != tile1).ToList());
                                    candidates.AddRange(lastTileInRow.Where(t => t != null && t != tile2).ToList());

                                    // Pick the candidate furthest from the line through the first two tiles
                                    Tile tile3 = null;
                                    if (candidates.Count > 0)
                                    {
                                        // The line through tile1 and tile2 is A·x + B·y + C = 0.
                                        // The value below is a signed distance, so its size is
                                        // compared, and a candidate on either side can become tile3.
                                        float lineA = tile2.Position.Y - tile1.Position.Y;
                                        float lineB = tile1.Position.X - tile2.Position.X;
                                        float lineC = -(lineA * tile1.Position.X + lineB * tile1.Position.Y);
                                        float maxLineDistance = 0f;
                                        foreach (var candidate in candidates)
                                        {
                                            float lineDistance = Math.Abs(lineA * candidate.Position.X + lineB * candidate.Position.Y + lineC);
                                            if (lineDistance > maxLineDistance)
                                            {
                                                maxLineDistance = lineDistance;
                                                tile3 = candidate;
                                            }
                                        }
                                    }

                                    // A third tile in line with the other two adds nothing
                                    if (tile3 != null)
                                    {
                                        // If all three tiles share a row or a column, the three
                                        // points are collinear and cannot fix an affine mapping.
                                        if (tile1.Row == tile2.Row && tile3.Row == tile2.Row || tile1.Column == tile2.Column && tile3.Column == tile2.Column)
                                        {
                                            tile3 = null;
                                        }
                                    }

                                    if (tile3 != null)
                                    {
                                        // Extract the stage positions of the three tiles from the tilelayer
                                        StagePositioning sp = tileLayer.GetCurrentStagePositioning();
                                        PointLength tile1Pos = sp.GetCenterPositionOfTile((uint)tile1.Row, (uint)tile1.Column);
                                        PointLength tile2Pos = sp.GetCenterPositionOfTile((uint)tile2.Row, (uint)tile2.Column);
                                        PointLength tile3Pos = sp.GetCenterPositionOfTile((uint)tile3.Row, (uint)tile3.Column);

                                        // Convert the positions of the tiles into garbage stage space (SOFTWARE-6127)
                                        // In this stage space:
                                        // (1) Y is inverted (increases towards the surface of the sample)
                                        // (2) The origin may not coincide with the stage origin
                                        // (3) The pixels are in units of micrometers
                                        // Relative to this space, the center of the tile is the same in both the tile layer and the stitched output
                                        // However, the stitched output may have cropping applied (as determined by the user)

                                        Point p1 = new Point(
                                            (tile1.Position.X + tileSet.TileSize.Width / 2 - winCenterX) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.X,
                                            -(tile1.Position.Y + tileSet.TileSize.Height / 2 - winCenterY) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.Y); // In meters

                                        Point p2 = new Point(
                                            (tile2.Position.X + tileSet.TileSize.Width / 2 - winCenterX) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.X,
                                            -(tile2.Position.Y + tileSet.TileSize.Height / 2 - winCenterY) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.Y); // In meters

                                        Point p3 = new Point(
                                            (tile3.Position.X + tileSet.TileSize.Width / 2 - winCenterX) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.X,
                                            -(tile3.Position.Y + tileSet.TileSize.Height / 2 - winCenterY) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.Y); // In meters

                                        // Callibrate the points to their actual locations in the image layer...
                                        var rotateMatrix = new Media.Matrix();
                                        // The same rotation used for the stitched origin is
                                        // applied about that origin, so image points and stage
                                        // points share one frame.
                                        rotateMatrix.RotateAt(results.Rotation?.GetValue(AngleUnit.Degrees) ?? 0.0, (double)results.Origin.X, (double)results.Origin.Y);

                                        p1 = rotateMatrix.Transform(p1);
                                        p2 = rotateMatrix.Transform(p2);
                                        p3 = rotateMatrix.Transform(p3);

                                        if (TransformData.TryCreateMatrix(
                                            new List<PointMapping>()
                                            {
                                                 new PointMapping(
                                                    p1,
                                                    new Point(tile1Pos.X.GetValue(LinearUnit.Meters), 
                                                        tile1Pos.Y.GetValue(LinearUnit.Meters))),
                                                 new PointMapping(
                                                    p2,
                                                    new Point(tile2Pos.X.GetValue(LinearUnit.Meters), 
                                                        tile2Pos.Y.GetValue(LinearUnit.Meters))),
                                                 new PointMapping(
                                                    p3,
                                                    new Point(tile3Pos.X.GetValue(LinearUnit.Meters), 
                                                        tile3Pos.Y.GetValue(LinearUnit.Meters)))
                                            },
                                            out var matrix))
                                        {
                                            pyramidLayer.TransformHistory.Add(new TransformData(matrix, "Automatic alignment after stitching"));
                                        }
                                        else
                                        {
                                            // If no matrix can be built from three points,
                                            // alignment falls back to the two-point mapping below.
                                            tile3 = null;
                                        }
                                    }

                                    // Fall back to aligning on two tiles
                                    if (tile3 == null)
                                    {
                                        // Two distinct tiles are needed. The same cell twice gives
                                        // no direction.
                                        if (tile1.Row != tile2.Row || tile1.Column != tile2.Column)
                                        {
                                            // Extract the stage positions of the two valid tiles from the tilelayer
                                            StagePositioning sp = tileLayer.GetCurrentStagePositioning();
                                            PointLength tileApos = sp.GetCenterPositionOfTile((uint)tile1.Row, (uint)tile1.Column);
                                            PointLength tileBpos = sp.GetCenterPositionOfTile((uint)tile2.Row, (uint)tile2.Column);

                                            Point p1 = new Point(
                                                (tile1.Position.X + tileSet.TileSize.Width / 2 - winCenterX) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.X,
                                                -(tile1.Position.Y + tileSet.TileSize.Height / 2 - winCenterY) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.Y); // In meters

                                            Point p2 = new Point(
                                                (tile2.Position.X + tileSet.TileSize.Width / 2 - winCenterX) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.X,
                                                -(tile2.Position.Y + tileSet.TileSize.Height / 2 - winCenterY) * tileLayer.PixelSize.GetValue(LinearUnit.Meters) + (double)results.Origin.Y); // In meters

                                            // Callibrate the points to their actual locations in the image layer...
                                            var rotateMatrix = new Media.Matrix();
                                            rotateMatrix.RotateAt(results.Rotation?.GetValue(AngleUnit.Degrees) ?? 0.0, (double)results.Origin.X, (double)results.Origin.Y);

                                            p1 = rotateMatrix.Transform(p1);
                                            p2 = rotateMatrix.Transform(p2);

                                            if (TransformData.TryCreateMatrix(
                                                new List<PointMapping>()
                                                {
                                                     new PointMapping(
                                                        p1,
                                                        new Point(tileApos.X.GetValue(LinearUnit.Meters), 
                                                            tileApos.Y.GetValue(LinearUnit.Meters))),
                                                     new PointMapping(
                                                        p2,
                                                        new Point(tileBpos.X.GetValue(LinearUnit.Meters), 
                                                            tileBpos.Y.GetValue(LinearUnit.Meters)))
                                                },
                                                out var matrix))
                                            {
                                                pyramidLayer.TransformHistory.Add(new TransformData(matrix, "Automatic alignment after stitching"));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    this.StitchingCompleted?.Invoke(this, new StitchingCompletedEventArgs(Adapters.CreateAdapter(p.TileLayer), Adapters.CreateAdapter(pyramidLayer)));
                }
                catch (Exception exc)
                {
                    // If anything fails after import, the pyramid data, its histogram and its
                    // layer are removed, and the completion event carries the exception.
                    this.imagePyramidManager.ClearPyramid(pyramidLayer.Guid, false);
                    this.histogramService.UnregisterHistogram(pyramidLayer);
                    this.projectService.CurrentProject.DeleteLayer(pyramidLayer);

                    Log.Error("Exception during stitching", exc);   // There are quite a few possible exceptions here - so logging at this level
                    this.StitchingCompleted?.Invoke(this, new StitchingCompletedEventArgs(Adapters.CreateAdapter(p.TileLayer), Adapters.CreateAdapter(pyramidLayer), null, exc));
                }
            }
        }

        private string CreateTileLayerMetadata(TileLayer tileLayer)
        {
            return
            @"<TileSet>
  <AcquisitionTime>" + FormatTimeSpan(tileLayer.ElapsedAcquisitionTime) + @"</AcquisitionTime>
</TileSet>";
        }

        private string FormatTimeSpan(TimeSpan? timeSpan)
        {
            // Null, MinValue and MaxValue all mean there is no acquisition time.
            if (!timeSpan.HasValue || timeSpan == TimeSpan.MinValue || timeSpan == TimeSpan.MaxValue)
            {
                return "N/A";
            }

            // A day or more prints in days with one decimal, for example 1 day 12 h gives "1.5
            // days". Shorter spans round to whole seconds, for example 3725.6 s gives "01:02:06".
            if (timeSpan.Value.Days > 0)
            {
                return string.Format(timeSpan.Value.TotalDays.ToString("0.0") + " days");
            }
            return TimeSpan.FromSeconds(Math.Round(timeSpan.Value.TotalSeconds)).ToString(@"hh\:mm\:ss");
        }

        #endregion

        // Checks the tile set, and throws an exception if sparse tiles somehow got into it, but are listed as registration data.
        // Also throws an exception if a tile is missing the referenceChannel information
        private static void StripSparseTiles(TileSet tileSet, TileRegistrationCollection registrations, TileLayer tileLayer)
        {
            // The reference plane must be set before the tile check runs.
            if (tileLayer.ReferencePlane < 0)
                throw new Exception("Cannot strip sparse tiles, reference plane has not been set.");

            foreach (var tile in tileSet.Tiles)
            {
                if (string.IsNullOrEmpty(tile.ImageFileFullPath))
                    throw new Exception(string.Format("Inconsistent data. TileLayer {0} should contain image for row {1}, col {2}, ch {3}, plane {4} but it does not.", tileLayer.DisplayName, tile.Row, tile.Column, tileLayer.ReferenceChannelIndex, tileLayer.ReferencePlane));
            }
        }

        private static readonly Media.Color emptyColor = Media.Color.FromArgb(0x00, 0x00, 0x00, 0x00);

        private IStitchingServiceProxy ConnectStitchingService(StitchParameters parameters)
        {
            var service = this.stitchingServiceFactory(parameters, this.mapsServicesManager);
            service.ProgressChanged += this.stitchingService_ProgressChanged;
            service.StateChanged += this.stitchingService_StateChanged;
            service.StitchingCompleted += this.stitchingService_StitchingCompleted;
            return service;
        }

        private void stitchingService_StitchingCompleted(object sender, StitchingServiceProxy.StitchingCompletedEventArgs e)
        {
            // Results are stored before the event is set, so the waiting thread sees them once it
            // wakes.
            this.imageStitchingResults = e.Results;
            this.stitchingCompleted.Set();
        }

        private void stitchingService_ProgressChanged(object sender, StitchingServiceProxy.ProgressChangedEventArgs e)
        {
            this.Progress = new Percentage(e.ProgressPercentage);
            this.CurrentActivityDescription = e.StatusMessage;
        }

        private void stitchingService_StateChanged(object sender, StitchingServiceProxy.StateChangedEventArgs e)
        {
            switch (e.State)
            {
                case StitchManagerState.Initializing:
                    break;
                case StitchManagerState.Stitching:
                    this.UpdateState(StitchingState.Stitching);
                    break;
                case StitchManagerState.Saving:
                    this.UpdateState(StitchingState.Exporting);
                    break;
                case StitchManagerState.Finalizing:
                    this.UpdateState(StitchingState.Finalizing);
                    break;
                // A Quit from the service is always reported as Error here, with the service's
                // last exception attached if there is one.
                case StitchManagerState.Quit:
                    if (e.LastException != null)
                    {
                        this.UpdateState(StitchingState.Error, new Exception(e.LastException));
                    }
                    else
                    {
                        this.UpdateState(StitchingState.Error);
                    }
                    break;
                default:
                    // Any service state not listed above throws on the thread that raised the
                    // event.
                    throw new ArgumentOutOfRangeException();
            }

            this.CurrentActivityDescription = e.StatusMessage;
        }
    }
}
