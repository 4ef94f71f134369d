using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlvaTro.Windows.Stock.Util;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Base panel for plot grids. It holds the line and band appearance that subclasses read when
    /// building their children, and adds no layout of its own.
    /// </summary>
    public class PlotGrid : Panel
    {
        

        #region Stroke

        /// <summary>
        /// The default is black at alpha 40 of 255, about 16% opacity, so grid lines stay faint
        /// behind the plot.
        /// </summary>
        [Category("Appearance")]
        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Stroke.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(PlotGrid), new PropertyMetadata(new SolidColorBrush(Color.FromArgb(40,0,0,0)), ElementInvalidator.PropertyChanged_InvalidateVisual));

        #endregion

        #region StrokeThickness

        /// <summary>
        /// Changes here and in the other appearance properties invalidate only the visual, not
        /// measure.
        /// </summary>
        [Category("Appearance")]
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        // Using a DependencyProperty as the backing store for StrokeThickness.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(PlotGrid), new PropertyMetadata(1.0, ElementInvalidator.PropertyChanged_InvalidateVisual));

        #endregion

        #region DashArray

        /// <summary>
        /// Null means solid lines. Subclasses copy these values into each path instead of sharing
        /// this collection.
        /// </summary>
        [Category("Appearance")]
        public DoubleCollection DashArray
        {
            get { return (DoubleCollection)GetValue(DashArrayProperty); }
            set { SetValue(DashArrayProperty, value); }
        }

        // Using a DependencyProperty as the backing store for DashArray.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DashArrayProperty =
            DependencyProperty.Register("DashArray", typeof(DoubleCollection), typeof(PlotGrid), new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateVisual));

        #endregion

        #region AlternateBackground

        /// <summary>
        /// Fill for every other band between grid lines; null leaves all bands transparent.
        /// </summary>
        [Category("Appearance")]
        public Brush AlternateBackground
        {
            get { return (Brush)GetValue(AlternateBackgroundProperty); }
            set { SetValue(AlternateBackgroundProperty, value); }
        }

        // Using a DependencyProperty as the backing store for AlternateBackground.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AlternateBackgroundProperty =
            DependencyProperty.Register("AlternateBackground", typeof(Brush), typeof(PlotGrid), new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateVisual));

        #endregion

    }
}
