// Stand-in for the host application's tile range selection (Rendario.Applications.Perseus.Project).
namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// An inclusive range of rows and columns of a tile layer.
    /// </summary>
    public class TileLayerSelection
    {
        /// <summary>
        /// Gets or sets the first selected row.
        /// </summary>
        public int MinRow { get; set; }

        /// <summary>
        /// Gets or sets the last selected row.
        /// </summary>
        public int MaxRow { get; set; }

        /// <summary>
        /// Gets or sets the first selected column.
        /// </summary>
        public int MinColumn { get; set; }

        /// <summary>
        /// Gets or sets the last selected column.
        /// </summary>
        public int MaxColumn { get; set; }
    }
}
