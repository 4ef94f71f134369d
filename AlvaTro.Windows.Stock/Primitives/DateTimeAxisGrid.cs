/*
 * Draws the grid for a date-time axis, with one path for each place in the axis's GridLinePlaces
 * list, using the x coordinate the axis gives for that place. Each path runs down the full height
 * at its place and, except for the last place, goes across to the next place and back up, forming
 * a band. Bands are then filled in alternating stripes. Drawing happens during measure, and
 * arrange stretches each path over the whole panel.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using AlvaTro.Windows.Stock.Util;

namespace AlvaTro.Windows.Stock.Primitives
{
    public class DateTimeAxisGrid : PlotGrid
    {
        public DateTimeAxis Axis { get; internal set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Axis must be set before layout, since DrawLines reads it.
            DrawLines();
            return base.MeasureOverride(availableSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in Children)
            {
                child.Arrange(new Rect(new Point(0, 0), finalSize));
            }
            return base.ArrangeOverride(finalSize);
        }

        private void DrawLines()
        {
            Children.Clear();
            for (int k = 0; k < Axis.GridLinePlaces.Count; k++)
            {
                PathGeometry pg = new PathGeometry();
                PathFigure pf = new PathFigure();
                pf.StartPoint = new Point(Axis.GetCoordinateByValue(Axis.GridLinePlaces[k]), 0);
                // Places whose coordinate is NaN get no path.
                if (!Double.IsNaN(pf.StartPoint.X))
                {
                    pf.Segments.Add(new LineSegment() { Point = new Point(pf.StartPoint.X, Height) });
                    if (k < Axis.GridLinePlaces.Count - 1)
                    {
                        pf.Segments.Add(new LineSegment() { Point = new Point(Axis.GetCoordinateByValue(Axis.GridLinePlaces[k + 1]), Height) });
                        pf.Segments.Add(new LineSegment() { Point = new Point(Axis.GetCoordinateByValue(Axis.GridLinePlaces[k + 1]), 0) });
                    }
                    pg.Figures.Add(pf);

                    Path p = new Path() 
                    { 
                        Data = pg,
                        Stroke = Stroke,
                        StrokeThickness = StrokeThickness
                    };
                    if (DashArray != null)
                    {
                        // Each path gets its own copy of the dash values.
                        DoubleCollection arr = new DoubleCollection();
                        foreach (double value in DashArray)
                        {
                            arr.Add(value);
                        }
                        p.StrokeDashArray = arr;
                    }
                    // Even indices get AlternateBackground or transparent, odd ones transparent: k
                    // = 0, 2 are striped, k = 1, 3 are clear.
                    p.Fill = k % 2 != 1 ? AlternateBackground ?? new SolidColorBrush(Colors.Transparent) : new SolidColorBrush(Colors.Transparent);
                    Children.Add(p);
                }
            }
        }
    }
}
