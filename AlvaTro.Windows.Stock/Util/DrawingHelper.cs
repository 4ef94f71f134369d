/*
 * Static wrappers that take the drawing context as object and cast it to a WPF DrawingContext on
 * each call, so passing any other type throws an InvalidCastException. The drawing methods build a
 * new Pen from stroke, thickness and dash array on every call.
 */
using System.Windows;
using System.Windows.Media;

namespace AlvaTro.Windows.Stock.Util
{
    /// <summary>
    ///     Provides utility methods for drawing using <see cref="DrawingContext" />.
    /// </summary>
    public static class DrawingHelper
    {
        /// <summary>
        /// PushClip and Pop must be paired by the caller, since each Pop removes the most recent
        /// push.
        /// </summary>
        public static void PushClip(object drawingContext, RectangleGeometry clip)
        {
            ((DrawingContext) drawingContext).PushClip(clip);
        }

        public static void Pop(object drawingContext)
        {
            ((DrawingContext) drawingContext).Pop();
        }

        public static void DrawGeometry(object drawingContext, Brush fill, Brush stroke, double strokeThickness,
                                        DoubleCollection dashArray, Geometry geometry)
        {
            DrawGeometry(drawingContext, fill, stroke, strokeThickness, dashArray, geometry, null);
        }

        /// <summary>
        /// A given clip is pushed just before drawing and popped right after, so it limits only
        /// this geometry and leaves the context's stack as it was; the shorter overload passes null
        /// for no clip.
        /// </summary>
        public static void DrawGeometry(object drawingContext, Brush fill, Brush stroke, double strokeThickness,
                                        DoubleCollection dashArray, Geometry geometry, Geometry clip)
        {
            var pen = new Pen(stroke, strokeThickness);
            pen.DashStyle = new DashStyle {Dashes = dashArray};
            if (clip != null)
                ((DrawingContext) drawingContext).PushClip(clip);
            ((DrawingContext) drawingContext).DrawGeometry(fill, pen, geometry);
            if (clip != null)
            {
                ((DrawingContext) drawingContext).Pop();
            }
        }

        public static void DrawLine(object drawingContext, Brush stroke, double strokeThickness,
                                    DoubleCollection dashArray, System.Windows.Point point0, System.Windows.Point point1)
        {
            var pen = new Pen(stroke, strokeThickness);
            pen.DashStyle = new DashStyle {Dashes = dashArray};
            ((DrawingContext) drawingContext).DrawLine(pen, point0, point1);
        }
    }
}
