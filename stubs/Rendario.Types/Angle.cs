// Stand-in for the host's angle quantity (Rendario.Types).
namespace Rendario.Types
{
    /// <summary>
    /// An angle, stored in degrees.
    /// </summary>
    public class Angle
    {
        private readonly double degrees;

        /// <summary>
        /// Creates an angle of the given degrees.
        /// </summary>
        public Angle(double degrees)
        {
            this.degrees = degrees;
        }

        /// <summary>
        /// A zero angle.
        /// </summary>
        public static Angle Empty { get; } = new Angle(0.0);

        /// <summary>
        /// The angle in the given unit.
        /// </summary>
        public double GetValue(AngleUnit unit)
        {
            return this.degrees;
        }
    }
}
