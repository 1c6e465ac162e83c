// Stand-in for the stage abstraction layer's stage position (Rendario.Applications.SAL).
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    /// <summary>
    /// A stage position.
    /// </summary>
    public struct Position
    {
        /// <summary>
        /// Creates the position.
        /// </summary>
        public Position(Length x, Length y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// The origin.
        /// </summary>
        public static Position Empty => new Position(new Length(0.0), new Length(0.0));

        /// <summary>
        /// The horizontal coordinate.
        /// </summary>
        public Length X { get; set; }

        /// <summary>
        /// The vertical coordinate.
        /// </summary>
        public Length Y { get; set; }
    }
}
