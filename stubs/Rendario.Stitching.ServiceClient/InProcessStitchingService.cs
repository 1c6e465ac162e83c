// Stand-in for the stitching service, run in process (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using Rendario.Stitching.Algorithms.Common;
    using Rendario.Stitching.Types;

    /// <summary>
    /// A stitching service inside the current process. Registrations are taken from the tiles'
    /// current positions, and stitching writes empty placeholder files of the computed canvas.
    /// </summary>
    public sealed class InProcessStitchingService : IStitchingServiceConnection, IStitchingService
    {
        private readonly object sync = new();
        private readonly InProcessServicesManager manager;
        private readonly InProcessChannel channel = new();
        private IStitchingServiceCallback callback;
        private CancellationTokenSource currentOperation;

        /// <summary>
        /// Starts the service for the given manager with the given command-line arguments.
        /// </summary>
        public InProcessStitchingService(InProcessServicesManager manager, string arguments)
        {
            this.manager = manager;
            this.Arguments = arguments;
        }

        /// <inheritdoc />
        public string Arguments { get; }

        /// <summary>
        /// The folder the service was told to log to.
        /// </summary>
        public string LogLocation { get; private set; }

        /// <inheritdoc />
        public ICommunicationObject Channel
        {
            get { return this.channel; }
        }

        /// <inheritdoc />
        public IStitchingService Outbound
        {
            get { return this; }
        }

        /// <inheritdoc />
        public void Connect(IStitchingServiceCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Returns true while the channel is open.
        /// </summary>
        public bool Ping()
        {
            return this.channel.State == CommunicationState.Opened;
        }

        /// <inheritdoc />
        public void SetLogLocation(string path)
        {
            this.LogLocation = path;
        }

        /// <summary>
        /// Starts registering the tile to each neighbour on a worker task. Each registration's
        /// offset is the difference of the two tiles' current positions.
        /// </summary>
        public void RegisterSingleImage(TileSet tileSet, TileRegistrationCollection registrations, int column, int row, AdjacentPosition[] neighbors, RegistrationOptions options)
        {
            CancellationToken token = this.BeginOperation();
            Task.Run(() => this.Register(tileSet, column, row, neighbors, token));
        }

        /// <summary>
        /// Starts the stitch on a worker task: it reports the stages Stitching, Saving and
        /// Finalizing, writes an empty placeholder at each channel's target file and reports the
        /// canvas size.
        /// </summary>
        public void StitchImages(TileSet tileSet, TileRegistrationCollection registrations, StitchedFileFormat format, StitchingOptions options)
        {
            CancellationToken token = this.BeginOperation();
            Task.Run(() => this.Stitch(tileSet, options, token));
        }

        /// <summary>
        /// Ends the running operation; its result is never reported.
        /// </summary>
        public void AbortCurrentOperation()
        {
            lock (this.sync)
            {
                this.currentOperation?.Cancel();
            }
        }

        /// <summary>
        /// Ends the running operation and closes the channel, without reporting a state.
        /// </summary>
        public void Quit()
        {
            this.AbortCurrentOperation();
            this.channel.Close();
        }

        private static TileSetWorkerResults Failure(string message)
        {
            return new TileSetWorkerResults { ExecutionResult = TileSetWorkerResults.OperationResult.Failure, ExceptionMessage = message };
        }

        private static string MissingImageMessage(int row, int column, string path)
        {
            return "The image of tile [" + row + "," + column + "] does not exist: " + path;
        }

        private CancellationToken BeginOperation()
        {
            lock (this.sync)
            {
                if (this.channel.State != CommunicationState.Opened)
                {
                    throw new ObjectDisposedException(nameof(this.Channel), "The channel to the stitching service is closed.");
                }

                this.currentOperation = new CancellationTokenSource();
                return this.currentOperation.Token;
            }
        }

        // Sends a report unless the operation was aborted or the channel closed; after
        // AbortCurrentOperation or Quit has returned, no report of that operation arrives.
        private bool Report(CancellationToken token, Action<IStitchingServiceCallback> report)
        {
            lock (this.sync)
            {
                if (token.IsCancellationRequested || this.channel.State != CommunicationState.Opened)
                {
                    return false;
                }

                report(this.callback);
                return true;
            }
        }

        private void Register(TileSet tileSet, int column, int row, AdjacentPosition[] neighbors, CancellationToken token)
        {
            ImageRegistrationResults results;
            try
            {
                Tile central = tileSet.GetTile(row, column);
                if (central == null || !File.Exists(central.ImageFileFullPath))
                {
                    results = new ImageRegistrationResults { OperationResults = Failure(MissingImageMessage(row, column, central?.ImageFileFullPath)) };
                }
                else
                {
                    TileRegistrationCollection measured = [];
                    foreach (AdjacentPosition position in neighbors)
                    {
                        Tile neighbor = tileSet.TryGetNeighbor(central, position);
                        if (neighbor != null)
                        {
                            measured.Add(new TileRegistration(
                                new TileKey(central.Row, central.Column),
                                new TileKey(neighbor.Row, neighbor.Column),
                                neighbor.Position.X - central.Position.X,
                                neighbor.Position.Y - central.Position.Y)
                            {
                                IsValid = true,
                            });
                        }
                    }

                    results = new ImageRegistrationResults
                    {
                        OperationResults = new TileSetWorkerResults { ExecutionResult = TileSetWorkerResults.OperationResult.Success },
                        Registrations = measured,
                    };
                }
            }
            catch (Exception ex)
            {
                results = new ImageRegistrationResults { OperationResults = Failure(ex.Message) };
            }

            this.Report(token, c => c.OnRegistrationCompleted(results));
        }

        private void Stitch(TileSet tileSet, StitchingOptions options, CancellationToken token)
        {
            try
            {
                if (!this.Report(token, c => c.OnStateChanged(StitchManagerState.Stitching, null, "Stitching...")))
                {
                    return;
                }

                Tile missing = tileSet.Tiles.FirstOrDefault(t => t != null && !File.Exists(t.ImageFileFullPath));
                if (missing != null)
                {
                    string message = MissingImageMessage(missing.Row, missing.Column, missing.ImageFileFullPath);
                    this.Report(token, c => c.OnStitchingCompleted(new ImageStitchingResults { OperationResults = Failure(message) }));
                    return;
                }

                var analyzer = new CanvasAnalyzer(tileSet);
                Rectangle canvas = options.EnableCropping ? analyzer.GetCroppedStitchingArea() : analyzer.GetFullStitchingArea();

                if (!this.Report(token, c => c.OnProgressChanged(50, "Stitched"))
                    || !this.Report(token, c => c.OnStateChanged(StitchManagerState.Saving, null, "Saving...")))
                {
                    return;
                }

                List<string> targetFilenames = options.Channels
                    .Select(ch => ch.TargetFilename)
                    .Where(f => !string.IsNullOrEmpty(f))
                    .Distinct()
                    .ToList();
                foreach (string targetFilename in targetFilenames)
                {
                    string folder = Path.GetDirectoryName(targetFilename);
                    if (!string.IsNullOrEmpty(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    File.WriteAllBytes(targetFilename, []);
                }

                if (!this.Report(token, c => c.OnProgressChanged(100, "Saved"))
                    || !this.Report(token, c => c.OnStateChanged(StitchManagerState.Finalizing, null, "Finalizing...")))
                {
                    return;
                }

                var results = new ImageStitchingResults
                {
                    OperationResults = new TileSetWorkerResults { ExecutionResult = TileSetWorkerResults.OperationResult.Success },
                    MultiTargetFilenames = targetFilenames,
                    TargetImageWidth = canvas.Width,
                    TargetImageHeight = canvas.Height,
                };
                this.Report(token, c =>
                {
                    this.manager.LastStitchedImage = new StitchedImage(options.PhysicalWidth, options.PhysicalHeight, options.RealNumChannels, targetFilenames);
                    c.OnStitchingCompleted(results);
                });
            }
            catch (Exception ex)
            {
                this.Report(token, c => c.OnStitchingCompleted(new ImageStitchingResults { OperationResults = Failure(ex.Message) }));
            }
        }
    }
}
