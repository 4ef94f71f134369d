using System;
using System.Windows;
using System.Windows.Media;

namespace AlvaTro.Windows.Stock.Util
{
    /// <summary>
    ///     Extension methods to create and manage geometry.
    /// </summary>
    public static class GeometryHelper
    {
        /// <summary>
        ///     Helper method to create a LineSegment and add it to the given PathGeometry.
        ///     This method takes into account any existing NaN-Point values, and it won't create a segment with a NaN-point as
        ///     end point.
        /// </summary>
        /// <param name="pathGeometry">The path geometry to add the new segment to.</param>
        /// <param name="point">The end point of the new segment.</param>
        /// <param name="isStroked">A value indicating whether the segment is stroked when the object is rendered.</param>
        public static void AddLineSegment(this PathGeometry pathGeometry, Point point, bool isStroked)
        {
            // A point with a NaN coordinate is skipped silently rather than breaking the path. The
            // geometry must already hold at least one figure, or the index is -1 and the call
            // throws.
            if (!double.IsNaN(point.X) && !double.IsNaN(point.Y))
            {
                var lastFigure = pathGeometry.Figures[pathGeometry.Figures.Count - 1];
                lastFigure.Segments.Add(new LineSegment(point, isStroked));
            }
        }

        /// <summary>
        /// Builds a rectangle from two corners given in any order. From (5,8) and (2,3) it gives X
        /// 2, Y 3, width 3, height 5.
        /// </summary>
        public static Rect GetRect(Point point0, Point point1)
        {
            return new Rect
                       {
                           X = point0.X < point1.X ? point0.X : point1.X,
                           Y = point0.Y < point1.Y ? point0.Y : point1.Y,
                           Width = Math.Abs(point1.X - point0.X),
                           Height = Math.Abs(point1.Y - point0.Y)
                       };
        }
    }
}
