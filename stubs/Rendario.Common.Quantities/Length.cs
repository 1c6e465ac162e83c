// Stand-in for the host's length quantity (Rendario.Common.Quantities).
using Rendario.Types;

namespace Rendario.Common.Quantities
{
    /// <summary>
    /// A length, stored in meters.
    /// </summary>
    public readonly struct Length
    {
        /// <summary>
        /// Creates a length of the given meters.
        /// </summary>
        public Length(double meters)
        {
            this.Value = meters;
        }

        /// <summary>
        /// The length in meters.
        /// </summary>
        public double Value { get; }

        /// <summary>
        /// The length in the given unit.
        /// </summary>
        public double GetValue(LinearUnit unit)
        {
            return this.Value;
        }

        /// <summary>
        /// The length in meters.
        /// </summary>
        public static explicit operator double(Length length)
        {
            return length.Value;
        }
    }
}
