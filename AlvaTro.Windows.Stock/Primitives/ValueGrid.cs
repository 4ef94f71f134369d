using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Media;
using AlvaTro.Windows.Stock.Util;
using AlvaTro.Windows.Stock.Data;
using System.ComponentModel;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Value grid is a canvas which draws horizontal lines for ValueAxis. Lines in this canvas changes width and heightaccording to grid position.
    /// </summary>
    public class ValueGrid : PlotGrid
    {

        /// <summary>
        /// While Axis is null, DrawLines does nothing and any existing lines are kept.
        /// </summary>
        internal ValueAxis Axis
        {
            get;
            set;
        }

        #region Category Properties

        #region CountHint
        /// <summary>
        /// The CountHint dependency property
        /// </summary>
        public static readonly DependencyProperty CountHintProperty
            = DependencyProperty.Register(
            "CountHint",
            typeof(int),
            typeof(ValueGrid),
            new PropertyMetadata(5,CountHintProperty_Changed)
            );

        /// <summary>
        /// CountHint influences the axis minimum, maximum and step, so the owning chart is
        /// remeasured as well as this grid.
        /// </summary>
        private static void CountHintProperty_Changed(DependencyObject d,DependencyPropertyChangedEventArgs e)
        {
            ValueGrid g = d as ValueGrid;
            if (g.Axis!=null && g.Axis.Chart!=null)
            {
                g.Axis.Chart.InvalidateMeasure();
            }
            ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisualParentMeasureArrange(d, e);
        }

        /// <summary>
        /// Suggests to chart to change maximum, minimum or step in order to display this amount of value lines.
        /// </summary>
        [Category("Behavior")]
        public int CountHint
        {
            get { return (int)GetValue(CountHintProperty); }
            set { SetValue(CountHintProperty, value); }
        }
        #endregion

        #endregion

        /// <summary>
        /// Provides the behavior for the Measure pass of WPF layout. Classes can override this method to define their own Measure pass behavior.
        /// </summary>
        /// <param name="availableSize">The available size that was given by the parent layout system.</param>
        /// <returns>The size that this object determines it needs during layout, based on its calculations of the allotted availableSize.</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            DrawLines();
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Provides the behavior for the Arrange pass of WPF layout. Classes can override this method to define their own Arrange pass behavior.
        /// </summary>
        /// <param name="finalSize">The final area within the parent that this object should use to arrange itself and its children.</param>
        /// <returns>The actual size that is used after the element is arranged in layout.</returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Every line gets the full final size; the paths carry their own coordinates.
            foreach (UIElement child in Children)
            {
                child.Arrange(new Rect(new Point(0, 0), finalSize));
            }
            return base.ArrangeOverride(finalSize);
        }

        private void DrawLines()
        {
            if (Axis != null)
            {

                int gridCount = Axis.GridCount;

                //Logarithmic axis data
                double step = Axis.Step;

                int dGridValue = 1;
                int beginLocation=0;

                bool atPowersOfTen = false;
                double prevY = 0;
                double lastY = double.NaN;


                //Checking for logarithmic axis
                if (Axis!=null && Axis.IsLogarithmic==true)
                {
                    double min= Axis.MinReal;
                    double max = Axis.CalculatedMaximum;

                    // This is log10(max) - log10(min), the number of decades spanned. Example: min
                    // 1 and max 1000 give 3.
                    double logExt = Math.Log(max)  * Math.Log10(Math.E)  - Math.Log(min)  * Math.Log10(Math.E);

                    // Beyond two decades, lines switch to one per power of ten inside the range.
                    // With min 1 and max 1000, beginLocation is 0 and gridCount is 3, giving lines
                    // at 1, 10, 100 and 1000; with min 10 and max 10000 they are 1 and 4.
                    if (logExt > 2)
                    {
                        atPowersOfTen = true;
                        gridCount = (int)Math.Floor(Math.Log10(max));
                        beginLocation = (int)Math.Ceiling(Math.Log10(min));
                    }
                }
                // Lines are rebuilt on every measure pass.
                Children.Clear();

                for (int i = beginLocation; i <= gridCount; i += dGridValue)
                {
                    // From the second line on, lastY holds the previous line's y position.
                    if (i > beginLocation)
                    {
                        lastY = prevY;
                    }

                    double hl;

                    if (Axis.IsReverse)
                    {
                        // In a reversed axis, index 0 maps to the top value, so lines are produced
                        // in the opposite order.
                        hl = Axis.CalculatedMinimum + (gridCount - i) * step;
                    }
                    else
                    {
                        hl = Axis.CalculatedMinimum + i * step;
                    }

                    if (Axis.IsLogarithmic)
                    {
                        // A logarithmic axis has no coordinate for 0, so MinReal is used in its
                        // place.
                        if (hl == 0)
                            hl = Axis.MinReal;

                        if (atPowersOfTen)
                            hl = Math.Pow(10.0, i);
                    }

                    prevY = Axis.GetCoordinateByValue(hl);

                    PathGeometry lines = new PathGeometry();
                    PathFigure line = new PathFigure();
                    lines.Figures.Add(line);

                    line.StartPoint = new Point(0, prevY);
                    // Line ends use the Width property rather than the rendered width, so the grid
                    // needs an explicit Width.
                    line.Segments.Add(new LineSegment() { Point = new Point(Width, line.StartPoint.Y) });

                    // Each path after the first is closed back along the previous line into a
                    // band, so its Fill paints the strip between two lines. The first path is only
                    // a line.
                    if (i > beginLocation)
                    {
                        line.Segments.Add(new LineSegment() { Point = new Point(Width, lastY) });
                        line.Segments.Add(new LineSegment() { Point = new Point(0, lastY) });
                    }

                    // Odd indices are transparent, and even indices use AlternateBackground when
                    // it is set. This produces alternating bands.
                    Path path = new Path()
                    {
                        Data = lines,
                        Stroke = Stroke,
                        StrokeThickness = StrokeThickness,
                        Fill = (i % 2 == 1) ? new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)) : AlternateBackground ?? new SolidColorBrush(Color.FromArgb(0, 0, 0, 0))
                    };
                    if (DashArray != null)
                    {
                        // DashArray items are converted to double because StrokeDashArray requires
                        // a DoubleCollection.
                        path.StrokeDashArray = new DoubleCollection(from dash in DashArray select (double)dash);
                    }
                    Children.Add(path);
                }


            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ValueGrid"/> class.
        /// </summary>
        public ValueGrid()
        {

        }

    }
}
