// Stand-in for the host's percentage quantity (Rendario.Types).
namespace Rendario.Types
{
    /// <summary>
    /// A percentage (0-100 for a full range).
    /// </summary>
    public class Percentage
    {
        /// <summary>
        /// Creates a percentage from its raw value.
        /// </summary>
        public Percentage(double rawValue)
        {
            this.RawValue = rawValue;
        }

        /// <summary>
        /// The raw value in percent.
        /// </summary>
        public double RawValue { get; }

        /// <summary>
        /// The raw value in percent.
        /// </summary>
        public static implicit operator double(Percentage percentage)
        {
            return percentage.RawValue;
        }
    }
}
