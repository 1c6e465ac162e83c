// Stand-in for the WPF point (System.Windows).
namespace System.Windows
{
    /// <summary>
    /// A point with double coordinates.
    /// </summary>
    public struct Point
    {
        /// <summary>
        /// Creates the point.
        /// </summary>
        public Point(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// The horizontal coordinate.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// The vertical coordinate.
        /// </summary>
        public double Y { get; set; }
    }
}
