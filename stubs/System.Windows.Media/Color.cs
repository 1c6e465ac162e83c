// Stand-in for the WPF colour and its named colours (System.Windows.Media).
namespace System.Windows.Media
{
    /// <summary>
    /// An ARGB colour.
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        /// <summary>
        /// Alpha.
        /// </summary>
        public byte A { get; set; }

        /// <summary>
        /// Red.
        /// </summary>
        public byte R { get; set; }

        /// <summary>
        /// Green.
        /// </summary>
        public byte G { get; set; }

        /// <summary>
        /// Blue.
        /// </summary>
        public byte B { get; set; }

        /// <summary>
        /// Creates a colour from its components.
        /// </summary>
        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        /// <summary>
        /// True when all components are equal.
        /// </summary>
        public static bool operator ==(Color left, Color right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// True when a component differs.
        /// </summary>
        public static bool operator !=(Color left, Color right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// True when all components are equal.
        /// </summary>
        public bool Equals(Color other)
        {
            return this.A == other.A && this.R == other.R && this.G == other.G && this.B == other.B;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return obj is Color other && this.Equals(other);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return (this.A << 24) | (this.R << 16) | (this.G << 8) | this.B;
        }
    }

    /// <summary>
    /// Named colours.
    /// </summary>
    public static class Colors
    {
        /// <summary>
        /// Opaque white.
        /// </summary>
        public static Color White => Color.FromArgb(255, 255, 255, 255);
    }
}
