// Stand-in for the host's unit enumerations (Rendario.Types).
namespace Rendario.Types
{
    /// <summary>
    /// Units of length.
    /// </summary>
    public enum LinearUnit
    {
        /// <summary>Meters.</summary>
        Meters,
    }

    /// <summary>
    /// Units of angle.
    /// </summary>
    public enum AngleUnit
    {
        /// <summary>Degrees.</summary>
        Degrees,
    }
}
