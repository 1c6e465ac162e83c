// Stand-in for the host's two-dimensional length point (Rendario.Types).
using Rendario.Common.Quantities;

namespace Rendario.Types
{
    /// <summary>
    /// A point whose coordinates are lengths.
    /// </summary>
    public class PointLength
    {
        /// <summary>
        /// Creates the point.
        /// </summary>
        public PointLength(Length x, Length y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// The horizontal coordinate.
        /// </summary>
        public Length X { get; }

        /// <summary>
        /// The vertical coordinate.
        /// </summary>
        public Length Y { get; }
    }
}
