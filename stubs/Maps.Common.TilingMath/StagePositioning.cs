// Stand-in for the host's tile layer stage geometry (Maps.Common.TilingMath).
using System;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;

namespace Maps.Common.TilingMath
{
    /// <summary>
    /// Where the tiles of a tile layer sit on the stage. The layer centre is the centre of the whole
    /// grid; columns go towards larger X, rows towards smaller Y, and the grid is rotated about its centre.
    /// </summary>
    public class StagePositioning
    {
        private readonly Position layerCenter;
        private readonly Length tileHfw;
        private readonly Length tileVfw;
        private readonly double overlapHorizontal;
        private readonly double overlapVertical;
        private readonly uint rows;
        private readonly uint columns;
        private readonly double rotationDegrees;

        /// <summary>
        /// Creates the geometry. Overlaps are fractions (0.1 = 10 %), the rotation is in degrees.
        /// </summary>
        public StagePositioning(Position layerCenter, Length tileHfw, Length tileVfw, double overlapHorizontal, double overlapVertical, uint rows, uint columns, double rotationDegrees)
        {
            this.layerCenter = layerCenter;
            this.tileHfw = tileHfw;
            this.tileVfw = tileVfw;
            this.overlapHorizontal = overlapHorizontal;
            this.overlapVertical = overlapVertical;
            this.rows = rows;
            this.columns = columns;
            this.rotationDegrees = rotationDegrees;
        }

        /// <summary>
        /// The stage position of the centre of the tile at the given row and column.
        /// </summary>
        public PointLength GetCenterPositionOfTile(uint row, uint column)
        {
            double cx = this.layerCenter.X.Value;
            double cy = this.layerCenter.Y.Value;
            double hfw = this.tileHfw.Value;
            double vfw = this.tileVfw.Value;
            double stepX = hfw * (1.0 - this.overlapHorizontal);
            double stepY = vfw * (1.0 - this.overlapVertical);
            double totalWidth = hfw + ((this.columns - 1.0) * stepX);
            double totalHeight = vfw + ((this.rows - 1.0) * stepY);

            double dx = (-totalWidth / 2.0) + (column * stepX) + (hfw / 2.0);
            double dy = (totalHeight / 2.0) - (row * stepY) - (vfw / 2.0);

            double radians = this.rotationDegrees * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            return new PointLength(
                new Length(cx + (dx * cos) - (dy * sin)),
                new Length(cy + (dx * sin) + (dy * cos)));
        }
    }
}
