// Stand-in for the host's image-to-stage point pair (Maps.Plugins.DataTypes).
using System.Windows;

namespace Maps.Plugins.DataTypes
{
    /// <summary>
    /// A point in image space and the stage point it corresponds to.
    /// </summary>
    public class PointMapping
    {
        /// <summary>
        /// Creates the mapping.
        /// </summary>
        public PointMapping(Point image, Point stage)
        {
            this.Image = image;
            this.Stage = stage;
        }

        /// <summary>
        /// The point in image space.
        /// </summary>
        public Point Image { get; }

        /// <summary>
        /// The corresponding stage point.
        /// </summary>
        public Point Stage { get; }
    }
}
