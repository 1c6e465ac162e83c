/*
 * Runs queued tile registration jobs against an out-of-process stitching service and writes the
 * results into the layer's stitching data store. Enqueuing builds each job with the tile's usable
 * neighbours. DoWork then snapshots the tile's 3x3 neighbourhood under the store lock, sends it to
 * the service, waits for either a completion or a channel-failure signal, and merges the returned
 * registrations, local optimization and alignment state before saving. The service proxy is kept
 * across jobs: it is re-created when its channel is not open or a ping fails, and dropped after
 * any error. After some jobs a full optimization of the layer is queued, and a configured number
 * of successive failures suspends the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Configuration;
using System.ServiceModel;
using Rendario.Applications.Perseus.DispatcherInterfaces;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.ServiceClient;
using Rendario.Stitching.Types;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.StitchManager
{
    internal sealed class TileRegistrar : QueuedJobWorker<TileRegistrationJob>, ITileRegistrar
    {
        public event EventHandler<TileLayerProcessEventArgs> TileLayerEnqueued;
        public event EventHandler<TileLayerProcessEventArgs> TileLayerDequeued;
        public event EventHandler<TileQueueEventArgs> TileEnqueued;
        public event EventHandler<TileQueueEventArgs> TileDequeued;
        public event EventHandler SuccessiveErrors;


        /// <summary>
        /// Signalled by the one-shot completion handler in DoWork, and reset before each service
        /// call so an earlier signal cannot end the next wait.
        /// </summary>
        private readonly ManualResetEvent imageRegistrationCompleted = new ManualResetEvent(false);

        readonly StitchingDataStoreManager dataStoreManager;
        readonly StitchManager stitchManager;
        /// <summary>
        /// Not readonly: it is replaced when its channel is unusable and set to null after a failed
        /// job, so the next job builds a new proxy.
        /// </summary>
        IStitchingServiceProxy stitchingService;
        readonly IStitchingSettings stitchingSettings;

        private readonly TileOptomizer tileOptomizer;

        /// <summary>
        /// Layer and row of the last job that reached the end of DoWork, used to queue a layer
        /// optimization when the row changes.
        /// </summary>
        Guid previousLayerGuid = Guid.Empty;
        int previousLayerRow = -1;

        readonly StitchingService.Factory stitchingServiceFactory;
        readonly IMapsServicesManager mapsServicesManager;

        /// <summary>
        /// Number of failed jobs in a row, reset by each job that reaches the end of DoWork.
        /// </summary>
        private int errorCounter;

        public TileRegistrar(TileOptomizer tileOptomizer, StitchingDataStoreManager dataStoreManager, StitchManager stitchManager
            , IStitchingSettings stitchingSettings
            , StitchingService.Factory stitchingServiceFactory
            , IMapsServicesManager mapsServicesManager)
        {
            this.stitchingSettings = stitchingSettings;
            this.dataStoreManager = dataStoreManager;
            this.stitchManager = stitchManager;
            this.tileOptomizer = tileOptomizer;
            this.stitchingServiceFactory = stitchingServiceFactory;
            this.mapsServicesManager = mapsServicesManager;
        }

        /// <summary>
        /// //////////////////////////// DISPOSE ///////////////////////////////
        /// </summary>
        public void Dispose()
        {
            // Quit is sent and the channel aborted only while the channel is open, and any
            // exception is swallowed so base disposal still runs.
            if (this.stitchingService?.Channel != null)
            {
                try
                {
                    if (this.stitchingService != null && this.stitchingService.Outbound != null
                        && this.stitchingService.Channel.State == CommunicationState.Opened)
                    {
                        this.stitchingService.Outbound.Quit();
                        this.stitchingService.Channel.Abort();
                    }
                }
                catch (Exception)
                {
                }
            }

            base.Dispose();
        }

        /// <summary>
        /// ////////////////// LOGGING ///////////////////
        /// </summary>
        /// <param name="path"></param>
        public void ChangeServiceLogLocation(string path)
        {
            if (this.stitchingService != null && this.stitchingService.Channel.State == CommunicationState.Opened)
            {
                try
                {
                    // The ping comes before the log location change, and a failure of either one
                    // is only traced.
                    this.stitchingService.Outbound.Ping();
                    this.stitchingService.Outbound.SetLogLocation(path);
                }
                catch (Exception ex)
                {
                    Properties.Log.Trace("Exception thrown from StitchingService.Ping()", ex);
                }
            }
        }

        public void EnqueueRegisterTile(TileData tileData, string projectLocation, int channelIndex, StitchingProfile stitchingPreset)
        {
            // No job is queued for this profile.
            if (stitchingPreset == StitchingProfile.NoRegistration)
            {
                return;
            }
            // The neighbour list is fixed here from the tiles acquired at enqueue time, and DoWork
            // later narrows it to the neighbours present in its snapshot.
            EnqueueJob(new TileRegistrationJob(tileData, projectLocation, GetNeighborList(tileData, channelIndex), stitchingPreset, channelIndex));
        }

        /// <summary>
        /// Starts the process to dequeue registration jobs for a layer - done when setting registration overlaps
        /// </summary>
        /// <param name="tileLayer"></param>
        public void DequeueRegisterTiles(TileLayer tileLayer)
        {
            // Matches jobs by layer reference and removes them only after enumeration ends, then
            // also drops that layer's pending optimizations.
            FindRegisterTilesVisitor visitor = new(tileLayer);

            EnumerateJobs(visitor.VisitJob);

            DequeueJobs(visitor.Jobs);

            this.tileOptomizer.DequeueOptomizations(tileLayer);

        }

        /// <summary>
        /// Event handler raised after the registrationJob is enqueued for the tile registration.
        /// </summary>
        /// <param name="job"></param>
        protected override void OnJobEnqueued(TileRegistrationJob job)
        {
            // Here the layer event is raised before the tile event, while on dequeue the tile
            // event comes first.
            TileLayerEnqueued?.Invoke(this, new TileLayerProcessEventArgs(job.TileData.TileLayer));
            TileEnqueued?.Invoke(this, new TileQueueEventArgs(job.TileData));
        }

        /// <summary>
        /// Event handler raised after the registrationjob is dequeued from the tile registrar.
        /// </summary>
        /// <param name="job"></param>
        protected override void OnJobDequeued(TileRegistrationJob job)
        {
            TileDequeued?.Invoke(this, new TileQueueEventArgs(job.TileData));
            TileLayerDequeued?.Invoke(this, new TileLayerProcessEventArgs(job.TileData.TileLayer));
        }

        public IEnumerable<TileRegistrationJob> GetJobsForProject(string projectLocation)
        {
            // Collects the jobs whose project location equals the given string exactly.
            ProjectJobsCollector collector = new(projectLocation);

            EnumerateJobs(collector.VisitJob);

            return collector.JobsList;
        }


        /// <summary>
        /// ///////////////////////// UTILITIES /////////////////////////
        /// </summary>
        private static List<AdjacentPosition> GetNeighborList(TileData tileData, int registrationChannelIndex)
        {
            List<AdjacentPosition> neighbors = [];

            TileLayer tileLayer = tileData.TileLayer;

            // Without a reference plane the list stays empty.
            if (tileLayer.ReferencePlane >= 0)
            {
                // i is the column and j the row, and TileLayer.Tiles is indexed column first,
                // unlike the TileSet.Tiles used in DoWork.
                int i = tileData.Column;
                int j = tileData.Row;
                // A neighbour counts only if it is acquired and has an image file for the
                // registration channel at the reference plane and the last time frame. Example: at
                // column 0 the left check is skipped.
                if (i > 0 && tileLayer.Tiles[i - 1, j].Acquired &&
                    !String.IsNullOrEmpty(tileLayer.Tiles[i - 1, j].GetImageFilename(registrationChannelIndex, tileLayer.ReferencePlane, tileLayer.TimeFrames - 1)))
                {       // Tile(i - 1,j) exists
                    neighbors.Add(AdjacentPosition.Left);
                }
                if (j > 0 && tileLayer.Tiles[i, j - 1].Acquired &&
                    !String.IsNullOrEmpty(tileLayer.Tiles[i, j - 1].GetImageFilename(registrationChannelIndex, tileLayer.ReferencePlane, tileLayer.TimeFrames - 1)))
                {       // Tile(i,j - 1) exists
                    neighbors.Add(AdjacentPosition.Up);
                }
                if (i + 1 < tileLayer.Columns && tileLayer.Tiles[i + 1, j].Acquired &&
                    !String.IsNullOrEmpty(tileLayer.Tiles[i + 1, j].GetImageFilename(registrationChannelIndex, tileLayer.ReferencePlane, tileLayer.TimeFrames - 1)))
                {       // Tile(i + 1,j) exists
                    neighbors.Add(AdjacentPosition.Right);
                }
                if (j + 1 < tileLayer.Rows && tileLayer.Tiles[i, j + 1].Acquired &&
                    !String.IsNullOrEmpty(tileLayer.Tiles[i, j + 1].GetImageFilename(registrationChannelIndex, tileLayer.ReferencePlane, tileLayer.TimeFrames - 1)))
                {       // Tile(i,j + 1) exists
                    neighbors.Add(AdjacentPosition.Down);
                }
            }
            return neighbors;
        }

        /// <summary>
        /// ///////////////////////////// REGISTERING ////////////////////////////////////
        /// </summary>
        /// <param name="registrationJob"></param>
        /// <returns></returns>
        protected override bool DoWork(TileRegistrationJob registrationJob)
        {
            bool result = false;

            try
            {
                // Returns true without touching the store or the service.
                if (registrationJob.TileLayer.ReferencePlane < 0)
                {
                    // Tile does not have reference plane acquired, so it cannot be registered.
                    // It will be re-enqueued later when the plane gets acquired.
                    return true;
                }

                StitchingDataStore dataStore = this.dataStoreManager.GetStitchData(registrationJob.TileData.TileLayer, registrationJob.ProjectLocation, true);

                // Records the tile's image for the registration channel at the reference plane and
                // last time frame before the snapshot is taken.
                this.dataStoreManager.AddOrUpdateTile(registrationJob.TileData, registrationJob.ProjectLocation, registrationJob.RegistrationChannelIndex,
                    registrationJob.TileLayer.ReferencePlane, registrationJob.TileLayer.TimeFrames - 1);

                // A proxy that is missing, or whose channel is not open, is replaced without a
                // ping.
                if (this.stitchingService == null || this.stitchingService.Channel.State != CommunicationState.Opened)
                {
                    this.stitchingService = this.stitchingServiceFactory(new StitchParameters(), this.mapsServicesManager);
                }
                else
                {
                    bool pinged = false;
                    try
                    {
                        pinged = this.stitchingService.Outbound.Ping();
                    }
                    catch (Exception ex)
                    {
                        Properties.Log.Trace("Exception thrown from StitchingService.Ping()", ex);
                    }
                    finally
                    {
                        // Runs whether Ping returned false or threw, and the old channel is
                        // aborted before a new proxy replaces it.
                        if (!pinged)
                        {
                            this.stitchingService.Channel.Abort();
                            this.stitchingService = this.stitchingServiceFactory(new StitchParameters(), this.mapsServicesManager);
                        }
                    }
                }
                // Each job points the service log at its own project location.
                this.stitchingService.Outbound.SetLogLocation(registrationJob.ProjectLocation);

                ImageRegistrationResults imageRegistrationResults = null;
                EventHandler<StitchingServiceProxy.RegistrationCompletedEventArgs> onRegistrationCompleted = null;

                // The handler removes itself so it fires for this job only, then hands over the
                // results and releases the wait.
                onRegistrationCompleted = (o, e) =>
                {
                    this.stitchingService.RegistrationCompleted -= onRegistrationCompleted;
                    imageRegistrationResults = e.Results;
                    this.imageRegistrationCompleted.Set();
                };
                this.stitchingService.RegistrationCompleted += onRegistrationCompleted;

                // Set when the channel starts closing or faults, so the wait below also ends if
                // the service goes away.
                ManualResetEvent unusableEvent = new(false);
                EventHandler onServiceUnusable = null;
                onServiceUnusable = (o, e) =>
                {
                    this.stitchingService.Channel.Closing -= onServiceUnusable;
                    this.stitchingService.Channel.Faulted -= onServiceUnusable;
                    unusableEvent.Set();
                };
                this.stitchingService.Channel.Closing += onServiceUnusable;
                this.stitchingService.Channel.Faulted += onServiceUnusable;

                // Checked after subscribing, so a channel that closed before the handlers were
                // attached still ends the job here.
                if (this.stitchingService.Channel.State != CommunicationState.Opened)
                {
                    this.stitchingService.Channel.Closing -= onServiceUnusable;
                    this.stitchingService.Channel.Faulted -= onServiceUnusable;
                    throw new Exception("Error encountered during tile registration: Service is closed");
                }

                // The job's own profile takes precedence over the global setting. Any profile
                // other than the three image types makes the conversion throw, and the catch
                // counts that as a failure.
                StitchingProfile stitchingPreset = registrationJob.RegistrationProfileIndex ?? this.stitchingSettings.StitchingPreset;

                RegistrationOptions registrationOptions = new()
                {
                    TypeOfImageData = ConvertToBorderOverlapAlignerTypeOfImageDataType(stitchingPreset)
                };

                this.imageRegistrationCompleted.Reset();

                // create snapshot
                TileSet concerningTiles;
                TileRegistrationCollection concerningRegistrations;
                // Both subsets are built under the store lock, so tiles and registrations are read
                // together while other code may update the store.
                lock (dataStore.SyncObject)
                {
                    concerningTiles = GetConcerningTiles(dataStore.TileSet, registrationJob.TileData);
                    concerningRegistrations = GetConcerningRegistrations(dataStore.TileSet, dataStore.Registrations, registrationJob.TileData);
                }

                Tile centralTile = concerningTiles.GetTile(new TileKey(registrationJob.TileData.Row, registrationJob.TileData.Column));
                // Keeps only the neighbour directions that have a tile in the snapshot.
                List<AdjacentPosition> registerTo = registrationJob.NeighborsToRegisterTo.FindAll((adj) => concerningTiles.HasNeighbor(centralTile, adj));
                this.stitchingService.Outbound.RegisterSingleImage(
                    concerningTiles,
                    concerningRegistrations,
                    registrationJob.TileData.Column,
                    registrationJob.TileData.Row,
                    registerTo.ToArray(),
                    registrationOptions);

                // Blocks with no timeout until results arrive or the channel closes or faults.
                WaitHandle.WaitAny(new WaitHandle[] { imageRegistrationCompleted, unusableEvent });

                // All handlers are detached here too, because on the failure path the completion
                // handler never ran.
                this.stitchingService.Channel.Closing -= onServiceUnusable;
                this.stitchingService.Channel.Faulted -= onServiceUnusable;
                this.stitchingService.RegistrationCompleted -= onRegistrationCompleted;
                unusableEvent.Dispose();

                // Null results mean the channel signal came first.
                if (imageRegistrationResults == null)
                {
                    throw new Exception("Error encountered during tile registration: Connection with service has been lost");
                }
                else if (imageRegistrationResults.OperationResults.ExecutionResult == TileSetWorkerResults.OperationResult.Failure)
                {
                    throw new Exception("Error encountered during tile registration: "
                        + imageRegistrationResults.OperationResults.ExceptionMessage);
                }
                else
                {
                    // apply single registration results to datastore
                    lock (dataStore.SyncObject)
                    {
                        if (this.PeekFirst() != registrationJob)
                        {
                            // we finished this job, but another one is already in process
                            // we shouldn't overwrite the results
                            return true;
                        }

                        Properties.Log.Info("Tile [" + registrationJob.TileData.Row + "," + registrationJob.TileData.Column + "] registered");

                        // apply registration results to datastore
                        ReapplyConcerningRegistrations(dataStore.Registrations, imageRegistrationResults.Registrations);

                        // apply optimization
                        TileOptomizer.OptimizeSingleTileAndNeighborhood(registrationJob.TileData.Row,
                            registrationJob.TileData.Column, dataStore);

                        // apply alignment state
                        TileOptomizer.UpdateTileAlignmentState(registrationJob.TileData, dataStore);

                        // save 
                        this.dataStoreManager.SaveStitchData(registrationJob.TileData.TileLayer, registrationJob.ProjectLocation, dataStore);
                    }
                }

                // The queued job that follows decides whether this tile is the last one queued for
                // its layer.
                TileRegistrationJob nextJob = PeekNext(registrationJob);

                bool newLayerJobEnqueued = (nextJob != null) && (nextJob.TileLayer != registrationJob.TileLayer);

                // && binds tighter than ||. Optimization is queued when the previous job was in
                // the same layer on another row, or when the layer's reference tiles are acquired
                // and either nothing follows or the next job is for another layer. Example: a
                // previous job at row 2 and this job at row 3 of the same layer queues it.
                if (this.previousLayerGuid != Guid.Empty && this.previousLayerGuid == registrationJob.TileLayer.Guid
                    && this.previousLayerRow != registrationJob.TileKey.Row
                    || this.stitchManager.TileLayerHasReferenceTilesAcquired(registrationJob.TileLayer) && (nextJob == null || newLayerJobEnqueued))
                {
                    // restart optimization:
                    // - for the last tile on the row
                    // - for the last tile of the tileLayer
                    this.tileOptomizer.EnqueueOptomization(registrationJob.TileData.TileLayer, registrationJob.ProjectLocation);
                }

                // Updated only after a completed registration, so the early returns leave the
                // previous values in place.
                this.previousLayerGuid = registrationJob.TileLayer.Guid;
                this.previousLayerRow = registrationJob.TileKey.Row;

                // The early returns above also return true, so only the catch leaves the result
                // false.
                result = true;
                // The early returns above skip this reset.
                errorCounter = 0;
            }
            catch (Exception exp)
            {
                Properties.Log.Error("Exception in RegisterTileWork", exp);
                // The proxy is discarded so the next job creates a fresh one.
                this.stitchingService?.Channel?.Abort();
                this.stitchingService = null;
                string retryNumAppSetting = ConfigurationManager.AppSettings["TileRegistrar.RetryCount"];
                // A missing or non-numeric RetryCount turns off both the limit and the counter.
                // Example: with "3", the fourth failure in a row suspends the worker and raises
                // SuccessiveErrors.
                if (!string.IsNullOrEmpty(retryNumAppSetting) && int.TryParse(retryNumAppSetting, out int maximumErrorNumber))
                {
                    errorCounter++;
                    if (errorCounter > maximumErrorNumber)
                    {
                        Properties.Log.Info($"Stopping TileRegistrar. Giving up after {errorCounter} successive errors. Restart the application to resume registrations.");
                        Suspend();
                        OnSuccessiveErrors();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only the three image profiles map, and NoRegistration or any other value throws.
        /// </summary>
        private static BorderOverlapAlignerTypeOfImageDataType ConvertToBorderOverlapAlignerTypeOfImageDataType(StitchingProfile profile)
        {
            switch (profile)
            {
                case StitchingProfile.Fluorescence:
                    return BorderOverlapAlignerTypeOfImageDataType.Fluorescence;
                case StitchingProfile.Phase:
                    return BorderOverlapAlignerTypeOfImageDataType.Phase;
                case StitchingProfile.Brightfield:
                    return BorderOverlapAlignerTypeOfImageDataType.Brightfield;
                default:
                    throw new ArgumentOutOfRangeException(nameof(profile), "Stitching profile not supported");
            }
        }

        private void OnSuccessiveErrors() => this.SuccessiveErrors?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Entries the service did not return are left as they are.
        /// </summary>
        private static void ReapplyConcerningRegistrations(TileRegistrationCollection masterRegistrations,
            TileRegistrationCollection imageRegistrationResults)
        {
            foreach (TileRegistration registration in imageRegistrationResults)
            {
                masterRegistrations.Replace(registration);
            }
        }

        private static TileSet GetConcerningTiles(TileSet tileSet, TileData tileData)
        {
            // x runs over columns and y over rows, from one before the tile to one after it.
            int x0 = tileData.Column - 1;
            int y0 = tileData.Row - 1;

            // The subset keeps the full layer's rows, columns, overlaps and tile size but holds at
            // most nine tiles. Example: the tile at row 0, column 0 yields only the four tiles at
            // rows and columns 0 and 1.
            TileSet subSet = new(tileSet.Rows, tileSet.Columns, tileSet.OverlapX, tileSet.OverlapY, tileSet.TileSize)
            {
                TileImageFolder = tileSet.TileImageFolder
            };

            for (int x = x0; x <= x0 + 2; x++)
            {
                for (int y = y0; y <= y0 + 2; y++)
                {
                    // Positions outside the grid and empty positions are skipped.
                    if (y >= 0 && x >= 0 && y < tileSet.Rows && x < tileSet.Columns && tileSet.HasTile(y, x))
                    {
                        subSet.Tiles.Add(tileSet.Tiles[y, x]);
                    }
                }
            }

            return subSet;
        }

        private static TileRegistrationCollection GetConcerningRegistrations(TileSet tileSet,
            TileRegistrationCollection registrations, TileData tileData)
        {
            TileRegistrationCollection subCollection = [];

            int x0 = tileData.Column - 1;
            int y0 = tileData.Row - 1;

            for (int x = x0; x <= x0 + 2; x++)
            {
                for (int y = y0; y <= y0 + 2; y++)
                {
                    if (y >= 0 && x >= 0 && y < tileSet.Rows && x < tileSet.Columns && tileSet.HasTile(y, x))
                    {
                        var currentTileColRegs = registrations.GetRegistrationsToNeighbors(new TileKey(y, x));

                        foreach (var registration in currentTileColRegs.Registrations)
                        {
                            // A reference and tile pair already in the subset is not added again.
                            if (!subCollection.ContainsRegistration(registration.ReferenceTile, registration.Tile))
                            {
                                subCollection.Add(registration);
                            }
                        }
                    }
                }
            }

            return subCollection;
        }


        #region FindRegisterTilesVisitor
        /// <summary>
        /// Collects the queued jobs of one layer, compared by reference, for DequeueRegisterTiles.
        /// </summary>
        private class FindRegisterTilesVisitor
        {
            private readonly TileLayer tileLayer;

            public List<TileRegistrationJob> Jobs { get; private set; }

            public FindRegisterTilesVisitor(TileLayer tileLayer)
            {
                this.tileLayer = tileLayer;
                this.Jobs = [];
            }

            public void VisitJob(TileRegistrationJob job)
            {
                if (job.TileData.TileLayer == this.tileLayer)
                {
                    this.Jobs.Add(job);
                }
            }
        }
        #endregion

        #region TileLayerCounterVisitor
        /// <summary>
        /// Counts the queued jobs whose layer is the given layer, compared by reference.
        /// </summary>
        private class TileLayerCounterVisitor
        {
            private readonly TileLayer tileLayer;

            public int Count { get; private set; }

            public TileLayerCounterVisitor(TileLayer tileLayer)
            {
                this.tileLayer = tileLayer;
                this.Count = 0;
            }

            public void VisitJob(TileRegistrationJob job)
            {
                if (job.TileData.TileLayer == this.tileLayer)
                {
                    this.Count++;
                }
            }

        }
        #endregion

        #region ProjectJobsCollector
        private class ProjectJobsCollector
        {
            private readonly string projectLocation;
            public List<TileRegistrationJob> JobsList { get; private set; }

            public ProjectJobsCollector(string projectLocation)
            {
                this.JobsList = [];
                this.projectLocation = projectLocation;
            }

            public void VisitJob(TileRegistrationJob job)
            {
                if (job.ProjectLocation == this.projectLocation)
                {
                    this.JobsList.Add(job);
                }
            }
        }
        #endregion
    }
}
