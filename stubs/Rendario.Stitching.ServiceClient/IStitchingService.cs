// Stand-in for the stitching service's outbound contract and its callback contract (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using Rendario.Stitching.Types;

    /// <summary>
    /// The calls a client sends to the stitching service. Results arrive later through the callback.
    /// </summary>
    public interface IStitchingService
    {
        /// <summary>
        /// Returns true while the service answers.
        /// </summary>
        bool Ping();

        /// <summary>
        /// Sets the folder the service logs to.
        /// </summary>
        void SetLogLocation(string path);

        /// <summary>
        /// Registers the tile at the given column and row to the given neighbours.
        /// </summary>
        void RegisterSingleImage(TileSet tileSet, TileRegistrationCollection registrations, int column, int row, AdjacentPosition[] neighbors, RegistrationOptions options);

        /// <summary>
        /// Stitches the tile set into the channels' target files.
        /// </summary>
        void StitchImages(TileSet tileSet, TileRegistrationCollection registrations, StitchedFileFormat format, StitchingOptions options);

        /// <summary>
        /// Ends the running operation without reporting its result.
        /// </summary>
        void AbortCurrentOperation();

        /// <summary>
        /// Ends the service and closes its channel.
        /// </summary>
        void Quit();
    }

    /// <summary>
    /// The reports the stitching service sends back to its client.
    /// </summary>
    public interface IStitchingServiceCallback
    {
        /// <summary>
        /// A registration has ended.
        /// </summary>
        void OnRegistrationCompleted(ImageRegistrationResults results);

        /// <summary>
        /// A stitch has ended.
        /// </summary>
        void OnStitchingCompleted(ImageStitchingResults results);

        /// <summary>
        /// The running operation has progressed.
        /// </summary>
        void OnProgressChanged(double progressPercentage, string statusMessage);

        /// <summary>
        /// The service has entered another stage.
        /// </summary>
        void OnStateChanged(StitchManagerState state, string lastException, string statusMessage);
    }
}
