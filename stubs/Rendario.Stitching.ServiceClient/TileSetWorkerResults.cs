// Stand-in for the stitching service's operation outcome (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    /// <summary>
    /// The outcome of one service operation.
    /// </summary>
    public class TileSetWorkerResults
    {
        /// <summary>
        /// How an operation ended.
        /// </summary>
        public enum OperationResult
        {
            /// <summary>
            /// The operation completed.
            /// </summary>
            Success,

            /// <summary>
            /// The operation failed; see <see cref="ExceptionMessage"/>.
            /// </summary>
            Failure,
        }

        /// <summary>
        /// How the operation ended.
        /// </summary>
        public OperationResult ExecutionResult { get; set; }

        /// <summary>
        /// Why the operation failed, or null when it succeeded.
        /// </summary>
        public string ExceptionMessage { get; set; }
    }
}
