// Stand-in for the WPF affine matrix (System.Windows.Media).
namespace System.Windows.Media
{
    /// <summary>
    /// A 2-D affine transform in row-vector form: x' = x·M11 + y·M21 + OffsetX, y' = x·M12 + y·M22 + OffsetY.
    /// The default value is the identity.
    /// </summary>
    public struct Matrix
    {
        // M11 and M22 are kept as their difference from 1, so that default(Matrix) is the identity.
        private double m11MinusOne;
        private double m22MinusOne;

        /// <summary>
        /// Creates a matrix from its six coefficients.
        /// </summary>
        public Matrix(double m11, double m12, double m21, double m22, double offsetX, double offsetY)
        {
            this.m11MinusOne = m11 - 1.0;
            this.m22MinusOne = m22 - 1.0;
            this.M12 = m12;
            this.M21 = m21;
            this.OffsetX = offsetX;
            this.OffsetY = offsetY;
        }

        /// <summary>
        /// Row 1, column 1.
        /// </summary>
        public double M11
        {
            get => this.m11MinusOne + 1.0;
            set => this.m11MinusOne = value - 1.0;
        }

        /// <summary>
        /// Row 1, column 2.
        /// </summary>
        public double M12 { get; set; }

        /// <summary>
        /// Row 2, column 1.
        /// </summary>
        public double M21 { get; set; }

        /// <summary>
        /// Row 2, column 2.
        /// </summary>
        public double M22
        {
            get => this.m22MinusOne + 1.0;
            set => this.m22MinusOne = value - 1.0;
        }

        /// <summary>
        /// Horizontal translation.
        /// </summary>
        public double OffsetX { get; set; }

        /// <summary>
        /// Vertical translation.
        /// </summary>
        public double OffsetY { get; set; }

        /// <summary>
        /// Appends a rotation by the given degrees about the given centre.
        /// </summary>
        public void RotateAt(double angle, double centerX, double centerY)
        {
            double radians = angle * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            var rotation = new Matrix(
                cos,
                sin,
                -sin,
                cos,
                centerX - (centerX * cos) + (centerY * sin),
                centerY - (centerX * sin) - (centerY * cos));
            this = Multiply(this, rotation);
        }

        /// <summary>
        /// Transforms a point.
        /// </summary>
        public Point Transform(Point point)
        {
            return new Point(
                (point.X * this.M11) + (point.Y * this.M21) + this.OffsetX,
                (point.X * this.M12) + (point.Y * this.M22) + this.OffsetY);
        }

        // first applied, then second.
        private static Matrix Multiply(Matrix first, Matrix second)
        {
            return new Matrix(
                (first.M11 * second.M11) + (first.M12 * second.M21),
                (first.M11 * second.M12) + (first.M12 * second.M22),
                (first.M21 * second.M11) + (first.M22 * second.M21),
                (first.M21 * second.M12) + (first.M22 * second.M22),
                (first.OffsetX * second.M11) + (first.OffsetY * second.M21) + second.OffsetX,
                (first.OffsetX * second.M12) + (first.OffsetY * second.M22) + second.OffsetY);
        }
    }
}
