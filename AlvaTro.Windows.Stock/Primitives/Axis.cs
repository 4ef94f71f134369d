using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AlvaTro.Windows.Stock.Data;
using AlvaTro.Windows.Stock.Util;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Abstract base for chart axes. It draws the axis line onto its own Canvas, and subclasses add
    /// ticks by overriding DrawTicks.
    /// </summary>
    public abstract class Axis : ContentControl
    {
        public Axis()
        {
            // The Canvas is the Content, so every drawn shape sits in one container that
            // MeasureOverride can empty and refill.
            ContentCanvas = new Canvas();
            Content = ContentCanvas;
        }

        protected Canvas ContentCanvas { get; set; }

        /// <summary>
        /// Only code in this assembly can assign the location.
        /// </summary>
        public AxisLocation Location { get; internal set; }

        #region Orientation

        [Category("Layout")]
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Orientation.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(Axis), new PropertyMetadata(Orientation.Horizontal));

        #endregion

        #region Length

        [Category("Layout")]
        public double Length
        {
            get { return (double)GetValue(LengthProperty); }
            set { SetValue(LengthProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Length.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty LengthProperty =
            DependencyProperty.Register("Length", typeof(double), typeof(Axis), new PropertyMetadata(0.0d, LengthProperty_Changed));

        /// <summary>
        /// Invalidates measure as well as arrange and visual, because the line's end point is only
        /// recomputed in MeasureOverride.
        /// </summary>
        private static void LengthProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual(d, e);
        }

        #endregion

        #region Stroke

        /// <summary>
        /// The default black brush in the metadata is a single instance shared by every Axis that
        /// doesn't set its own Stroke.
        /// </summary>
        [Category("Appearance")]
        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Stroke.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(Axis), new PropertyMetadata(new SolidColorBrush(Colors.Black), ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

        #endregion

        #region StrokeThickness

        [Category("Appearance")]
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        // Using a DependencyProperty as the backing store for StrokeThickness.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(Axis), new PropertyMetadata(2.0, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

        #endregion

        #region TickLength

        [Category("Appearance")]
        public double TickLength
        {
            get { return (double)GetValue(TickLengthProperty); }
            set { SetValue(TickLengthProperty, value); }
        }

        // Using a DependencyProperty as the backing store for TickLength.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TickLengthProperty =
            DependencyProperty.Register("TickLength", typeof(double), typeof(Axis), new PropertyMetadata(7.0, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

        #endregion

        /// <summary>
        /// Set only by subclasses; this class never assigns Step or GridCount.
        /// </summary>
        public double Step { get; protected set; }
        public int GridCount { get; protected set; }

        #region ValuesEnabled

        [Category("Values")]
        public bool ValuesEnabled
        {
            get { return (bool)GetValue(ValuesEnabledProperty); }
            set { SetValue(ValuesEnabledProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ValuesEnabled.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ValuesEnabledProperty =
            DependencyProperty.Register("ValuesEnabled", typeof(bool), typeof(Axis), new PropertyMetadata(true, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

        #endregion

        #region ValuesFrequency

        /// <summary>
        /// Changes invalidate measure, which is enough here because measuring rebuilds every shape.
        /// </summary>
        [Category("Values")]
        public int ValuesFrequency
        {
            get { return (int)GetValue(ValuesFrequencyProperty); }
            set { SetValue(ValuesFrequencyProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ValuesFrequency.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ValuesFrequencyProperty =
            DependencyProperty.Register("ValuesFrequency", typeof(int), typeof(Axis), new PropertyMetadata(1, ElementInvalidator.PropertyChanged_InvalidateMeasure));

        #endregion

        #region ValuesRotationAngle

        [Category("Values")]
        public double ValuesRotationAngle
        {
            get { return (double)GetValue(ValuesRotationAngleProperty); }
            set { SetValue(ValuesRotationAngleProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ValuesRotationAngle.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ValuesRotationAngleProperty =
            DependencyProperty.Register("ValuesRotationAngle", typeof(double), typeof(Axis), new PropertyMetadata(0.0, ElementInvalidator.PropertyChanged_InvalidateMeasure));

        #endregion

        #region SkipFirstValue

        [Category("Values")]
        public bool SkipFirstValue
        {
            get { return (bool)GetValue(SkipFirstValueProperty); }
            set { SetValue(SkipFirstValueProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SkipFirstValue.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SkipFirstValueProperty =
            DependencyProperty.Register("SkipFirstValue", typeof(bool), typeof(Axis), new PropertyMetadata(true, ElementInvalidator.PropertyChanged_InvalidateMeasure));

        #endregion

        #region SkipLastValue

        [Category("Values")]
        public bool SkipLastValue
        {
            get { return (bool)GetValue(SkipLastValueProperty); }
            set { SetValue(SkipLastValueProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SkipLastValue.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SkipLastValueProperty =
            DependencyProperty.Register("SkipLastValue", typeof(bool), typeof(Axis), new PropertyMetadata(true, ElementInvalidator.PropertyChanged_InvalidateMeasure));

        #endregion

        #region ValuesForeground

        [Category("Values")]
        public Brush ValuesForeground
        {
            get { return (Brush)GetValue(ValuesForegroundProperty); }
            set { SetValue(ValuesForegroundProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ValuesForeground.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ValuesForegroundProperty =
            DependencyProperty.Register("ValuesForeground", typeof(Brush), typeof(Axis), new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasure));

        #endregion

        #region ValuesBackground

        [Category("Values")]
        public Brush ValuesBackground
        {
            get { return (Brush)GetValue(ValuesBackgroundProperty); }
            set { SetValue(ValuesBackgroundProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ValuesBackground.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ValuesBackgroundProperty =
            DependencyProperty.Register("ValuesBackground", typeof(Brush), typeof(Axis), new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasure));

        #endregion

        #region ValuesFontSize

        [Category("Values")]
        public double ValuesFontSize
        {
            get { return (double)GetValue(ValuesFontSizeProperty); }
            set { SetValue(ValuesFontSizeProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ValuesFontSize.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ValuesFontSizeProperty =
            DependencyProperty.Register("ValuesFontSize", typeof(double), typeof(Axis), new PropertyMetadata(Double.NaN, ElementInvalidator.PropertyChanged_InvalidateMeasure));

        #endregion

        #region ValuesInside

        [Category("Values")]
        public bool ValuesInside
        {
            get { return (bool)GetValue(ValuesInsideProperty); }
            set { SetValue(ValuesInsideProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ValuesInside.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ValuesInsideProperty =
            DependencyProperty.Register("ValuesInside", typeof(bool), typeof(Axis), new PropertyMetadata(true, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

        #endregion

        /// <summary>
        /// Every measure pass throws away and redraws all shapes. A property change must therefore
        /// invalidate measure for its new value to appear.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // Clear first, or each measure pass would stack another copy of the line and ticks on
            // top of the old ones.
            ContentCanvas.Children.Clear();

            DrawLines();

            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// The line always starts at the canvas origin and runs Length units along the orientation.
        /// For example, a horizontal axis of Length 300 gives (0,0)-(300,0), and a vertical one
        /// gives (0,0)-(0,300).
        /// </summary>
        protected virtual void DrawLines()
        {
            //Draw axis lines
            Line l = new Line();
            l.Stroke = Stroke;
            l.StrokeThickness = StrokeThickness;
            // Only Horizontal draws along X; any other value draws down the Y axis.
            if (Orientation == Orientation.Horizontal)
            {
                l.X1 = 0;
                l.Y1 = 0;
                l.X2 = Length;
                l.Y2 = 0;
            }
            else
            {
                l.X1 = 0;
                l.Y1 = 0;
                l.X2 = 0;
                l.Y2 = Length;
            }
            // The line is added before any ticks, so ticks render above it. DrawTicks runs only
            // while ValuesEnabled is true, so turning values off also removes the ticks.
            ContentCanvas.Children.Add(l);

            //Draw ticks
            if (ValuesEnabled)
                DrawTicks();
        }

        /// <summary>
        /// No-op in the base class, so an axis that doesn't override this shows just the bare line.
        /// </summary>
        protected virtual void DrawTicks() { }

        /// <summary>
        /// Draws a tick line from (x1, y1) to (x2, y2) in the axis stroke.
        /// </summary>
        protected void AddTick(double x1, double y1, double x2, double y2)
        {
            ContentCanvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = Stroke, StrokeThickness = StrokeThickness / 2 });
        }

        /// <summary>
        /// Adds a value label so that the point at fractions (fx, fy) of its size lies on 'at'; for
        /// example (1, 0.5) puts the middle of its right edge there.
        /// </summary>
        protected void AddValue(string text, Point at, double fx, double fy)
        {
            TextBlock label = new TextBlock
            {
                Text = text,
                Foreground = ValuesForeground ?? Foreground,
                Background = ValuesBackground,
                FontSize = double.IsNaN(ValuesFontSize) ? FontSize : ValuesFontSize,
                RenderTransform = new RotateTransform(ValuesRotationAngle)
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, at.X - fx * label.DesiredSize.Width);
            Canvas.SetTop(label, at.Y - fy * label.DesiredSize.Height);
            ContentCanvas.Children.Add(label);
        }

        /// <summary>
        /// Assigned from inside this assembly; it is never set by this class itself.
        /// </summary>
        public Chart Chart { get; internal set; }
    }
}
