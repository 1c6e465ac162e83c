// Stand-in for the host's layer transform entry (Maps.Plugins.DataTypes).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Maps.Plugins.DataTypes
{
    /// <summary>
    /// A layer transform (image space to stage space) with a description.
    /// </summary>
    public class TransformData
    {
        // Relative tolerance below which points count as coincident or collinear.
        private const double Tolerance = 1e-9;

        /// <summary>
        /// Creates the entry.
        /// </summary>
        public TransformData(Matrix matrix, string description)
        {
            this.Matrix = matrix;
            this.Description = description;
        }

        /// <summary>
        /// The image-to-stage transform.
        /// </summary>
        public Matrix Matrix { get; }

        /// <summary>
        /// What the transform is for.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Builds the matrix that maps each mapping's image point onto its stage point: from three
        /// mappings the exact affine transform, from two a rotation, uniform scale and shift.
        /// </summary>
        /// <returns>False for any other count, or when the image or stage points are coincident or collinear.</returns>
        public static bool TryCreateMatrix(List<PointMapping> mappings, out Matrix matrix)
        {
            matrix = new Matrix();
            if (mappings == null)
            {
                return false;
            }

            if (mappings.Count == 2)
            {
                return TryCreateSimilarity(mappings[0], mappings[1], out matrix);
            }

            if (mappings.Count == 3)
            {
                return TryCreateAffine(mappings[0], mappings[1], mappings[2], out matrix);
            }

            return false;
        }

        private static bool TryCreateSimilarity(PointMapping first, PointMapping second, out Matrix matrix)
        {
            matrix = new Matrix();

            // As complex numbers: stage = a * image + b, with a = (s2 - s1) / (i2 - i1).
            double dix = second.Image.X - first.Image.X;
            double diy = second.Image.Y - first.Image.Y;
            double dsx = second.Stage.X - first.Stage.X;
            double dsy = second.Stage.Y - first.Stage.Y;
            if (IsCoincident(first.Image, second.Image) || IsCoincident(first.Stage, second.Stage))
            {
                return false;
            }

            double norm = (dix * dix) + (diy * diy);
            double cos = ((dsx * dix) + (dsy * diy)) / norm;
            double sin = ((dsy * dix) - (dsx * diy)) / norm;

            // Row-vector form: x' = x·cos − y·sin + OffsetX, y' = x·sin + y·cos + OffsetY.
            double offsetX = first.Stage.X - ((first.Image.X * cos) - (first.Image.Y * sin));
            double offsetY = first.Stage.Y - ((first.Image.X * sin) + (first.Image.Y * cos));
            matrix = new Matrix(cos, sin, -sin, cos, offsetX, offsetY);
            return true;
        }

        private static bool TryCreateAffine(PointMapping first, PointMapping second, PointMapping third, out Matrix matrix)
        {
            matrix = new Matrix();
            if (IsCollinear(first.Image, second.Image, third.Image) || IsCollinear(first.Stage, second.Stage, third.Stage))
            {
                return false;
            }

            // Relative to the first point: [du dv] = [dx dy] · [[M11 M12] [M21 M22]] for both other points.
            double ax = second.Image.X - first.Image.X;
            double ay = second.Image.Y - first.Image.Y;
            double bx = third.Image.X - first.Image.X;
            double by = third.Image.Y - first.Image.Y;
            double au = second.Stage.X - first.Stage.X;
            double av = second.Stage.Y - first.Stage.Y;
            double bu = third.Stage.X - first.Stage.X;
            double bv = third.Stage.Y - first.Stage.Y;
            double determinant = (ax * by) - (bx * ay);

            double m11 = ((au * by) - (bu * ay)) / determinant;
            double m21 = ((ax * bu) - (bx * au)) / determinant;
            double m12 = ((av * by) - (bv * ay)) / determinant;
            double m22 = ((ax * bv) - (bx * av)) / determinant;
            double offsetX = first.Stage.X - (first.Image.X * m11) - (first.Image.Y * m21);
            double offsetY = first.Stage.Y - (first.Image.X * m12) - (first.Image.Y * m22);
            matrix = new Matrix(m11, m12, m21, m22, offsetX, offsetY);
            return true;
        }

        private static bool IsCoincident(Point a, Point b)
        {
            double distance = Math.Sqrt(((b.X - a.X) * (b.X - a.X)) + ((b.Y - a.Y) * (b.Y - a.Y)));
            double magnitude = Math.Max(Math.Max(Math.Abs(a.X), Math.Abs(a.Y)), Math.Max(Math.Abs(b.X), Math.Abs(b.Y)));
            return distance <= Tolerance * magnitude || distance == 0.0;
        }

        private static bool IsCollinear(Point a, Point b, Point c)
        {
            if (IsCoincident(a, b) || IsCoincident(a, c) || IsCoincident(b, c))
            {
                return true;
            }

            // The sine of the angle at a between the two sides.
            double abx = b.X - a.X;
            double aby = b.Y - a.Y;
            double acx = c.X - a.X;
            double acy = c.Y - a.Y;
            double cross = (abx * acy) - (acx * aby);
            double lengths = Math.Sqrt((abx * abx) + (aby * aby)) * Math.Sqrt((acx * acx) + (acy * acy));
            return Math.Abs(cross) <= Tolerance * lengths;
        }
    }
}
