// Stand-in for the stitching service's registration result (Rendario.Stitching.ServiceClient).
namespace Rendario.Stitching.ServiceClient
{
    using Rendario.Stitching.Types;

    /// <summary>
    /// The result of registering one tile to its neighbours.
    /// </summary>
    public class ImageRegistrationResults
    {
        /// <summary>
        /// How the operation ended.
        /// </summary>
        public TileSetWorkerResults OperationResults { get; set; }

        /// <summary>
        /// The registrations measured between the tile and its neighbours.
        /// </summary>
        public TileRegistrationCollection Registrations { get; set; }
    }
}
