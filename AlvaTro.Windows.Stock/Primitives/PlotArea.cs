using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Media;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Defines plotting area in Alvatro XY chart.
    /// </summary>
    public class PlotArea : ContentControl
    {

        /// <summary>
        /// Parent chart.
        /// </summary>
        /// <value>The chart.</value>
        public Chart Chart
        {
            // Assigned only inside the library; MeasureOverride reads Chart.PlotAreaInnerSize, so
            // Chart must be set before the first measure pass.
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets the stroke.
        /// </summary>
        /// <value>The stroke.</value>
        public Brush Stroke
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the thickness of the stroke.
        /// </summary>
        /// <value>The thickness of the stroke.</value>
        public double StrokeThickness
        {
            get;
            set;
        }

        /// <summary>
        /// Provides the behavior for the Measure pass of WPF layout. Classes can override this method to define their own Measure pass behavior.
        /// </summary>
        /// <param name="availableSize">The available size that was given by the parent layout system.</param>
        /// <returns>The size that this object determines it needs during layout, based on its calculations of the allotted availableSize.</returns>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            // A new rectangle is built on every measure pass, so it follows the current
            // PlotAreaInnerSize, Stroke and Background. Changes to those show up only after the
            // next measure.
            Rectangle r = new Rectangle();
            r.Width = Chart.PlotAreaInnerSize.Width;
            r.Height = Chart.PlotAreaInnerSize.Height;
            // Without a Stroke, no outline is drawn and StrokeThickness has no effect.
            if (Stroke != null)
            {
                r.Stroke = Stroke;
                r.StrokeThickness = StrokeThickness;
                r.StrokeLineJoin = PenLineJoin.Round;
            }
            r.Fill = Background;
            Content = r;
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlotArea"/> class.
        /// </summary>
        public PlotArea()
        {

        }
    }
}
