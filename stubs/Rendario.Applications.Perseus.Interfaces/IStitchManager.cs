// Stand-in for the host application's stitch manager contract (Rendario.Applications.Perseus.Interfaces).
using System;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Rendario.Types;
using Size = System.Drawing.Size;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// The stitch manager as the host application sees it: exactly the public members of the plug-in's StitchManager.
    /// </summary>
    public interface IStitchManager : IDisposable
    {
        /// <summary>
        /// Raised when a tile enters the registration queue.
        /// </summary>
        event EventHandler<TileRegistrationEventArgs> TileEnqueuedForRegistration;

        /// <summary>
        /// Raised when a tile leaves the registration queue.
        /// </summary>
        event EventHandler<TileRegistrationEventArgs> TileDequeuedFromRegistration;

        /// <summary>
        /// Raised when the stitching state changes.
        /// </summary>
        event EventHandler<StateChangedEventArgs> StateChanged;

        /// <summary>
        /// Raised when the stitching progress changes.
        /// </summary>
        event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// Raised when registration failed several times in a row.
        /// </summary>
        event EventHandler RegistrationSuccessiveErrors;

        /// <summary>
        /// Raised when the current activity description changes.
        /// </summary>
        event EventHandler<CurrentActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;

        /// <summary>
        /// Raised when a stitch has ended.
        /// </summary>
        event EventHandler<StitchingCompletedEventArgs> StitchingCompleted;

        /// <summary>
        /// The stitching state.
        /// </summary>
        StitchingState State { get; }

        /// <summary>
        /// The stitching progress.
        /// </summary>
        Percentage Progress { get; }

        /// <summary>
        /// What the stitch manager is doing now.
        /// </summary>
        string CurrentActivityDescription { get; }

        /// <summary>
        /// Starts watching and registers the metadata provider.
        /// </summary>
        void Initialize();

        /// <summary>
        /// True when every tile of the layer has its reference image.
        /// </summary>
        bool TileLayerHasReferenceTilesAcquired(TileLayer tileLayer);

        /// <summary>
        /// Points the stitching service's log at the current project.
        /// </summary>
        void ChangeServiceLogLocation();

        /// <summary>
        /// Moves the queued jobs from the previous project to the current one.
        /// </summary>
        void CurrentProjectChanged(PerseusProject previousProject, PerseusProject currentProject);

        /// <summary>
        /// Stores the queued jobs into the project before it is saved.
        /// </summary>
        void CurrentProjectWillBeSaved(PerseusProject project);

        /// <summary>
        /// True while registering, optimising or stitching.
        /// </summary>
        bool IsBusy();

        /// <summary>
        /// Starts a stitch.
        /// </summary>
        void Stitch(StitchingParameters parameters);

        /// <summary>
        /// Queues every acquired tile of the layer for registration.
        /// </summary>
        void RegisterTileLayer(TileLayer tileLayer, string projectLocation, int registrationChannelIndex, StitchingProfile stitchingPreset);

        /// <summary>
        /// Queues one tile for registration.
        /// </summary>
        void RegisterTile(TileData tileData, string projectLocation, int channelIndex, StitchingProfile stitchingPreset);

        /// <summary>
        /// Returns the layer's stitching data store.
        /// </summary>
        StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectLocation, bool createIfNotPresent);

        /// <summary>
        /// Saves the layer's stitching data store.
        /// </summary>
        void SaveStitchingDataStore(StitchingDataStore stitchingData, TileLayer tileLayer, string projectLocation);

        /// <summary>
        /// Deletes the layer's stitching data store.
        /// </summary>
        void ClearStitchingDataStore(TileLayer tileLayer, string projectLocation);

        /// <summary>
        /// Stops the layer's registration.
        /// </summary>
        void StopRegistration(TileLayer tileLayer);

        /// <summary>
        /// Optimises the layer's tile positions again.
        /// </summary>
        void Reoptomize(TileLayer tileLayer, string projectLocation);

        /// <summary>
        /// Cancels the running stitch.
        /// </summary>
        void Cancel();

        /// <summary>
        /// The size of the stitched image.
        /// </summary>
        Size GetStitchedSize(TileLayer tileLayer, TileLayerSelection tileLayerSelection, bool cropped);

        /// <summary>
        /// The output formats possible for a stitched image.
        /// </summary>
        ImageFormat[] GetSupportedOutputImageFormats(Size stitchedSize, System.Windows.Media.PixelFormat pixelFormat);

        /// <summary>
        /// True when the stitched image fits in a TIFF file.
        /// </summary>
        bool CanStitchToTiff(Size outputSize, System.Windows.Media.PixelFormat outputPixelFormat);

        /// <summary>
        /// True when the stitched image fits in a TIFF file.
        /// </summary>
        bool CanStitchToTiff(int width, int height, int bitsPerPixel);

        /// <summary>
        /// The stitching options recommended for the layer.
        /// </summary>
        RecommendedStitchingOptions GetRecommendedStitchingOptions(TileLayer tileLayer, string projectLocation);

        /// <summary>
        /// Creates a watcher of the layer's registration.
        /// </summary>
        IRegistrationWatcher CreateRegistrationWatcher(TileLayer tileLayer);
    }
}
