/*
 * Renders one event marker on a stock chart as WPF shapes on a private Canvas, and shows a hover
 * balloon for it. Most appearance settings are resolved in the same order: the bullet's own
 * dependency property, then the matching event-bullet setting on the owning Chart, then a built-in
 * default. Each measure pass clears the canvas and redraws the shape chosen by the resolved bullet
 * type. Most shapes are drawn around the local origin, while line and band types are sized from
 * the chart's plot area and the bullet's Canvas.Left/Top. Mouse enter, move and leave add,
 * reposition and remove a Balloon on the chart canvas, and the IsInView overloads test the event's
 * dates and values against a visible range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using AlvaTro.Windows.Stock.Data;
using AlvaTro.Windows.Stock.Util;

namespace AlvaTro.Windows.Stock.Primitives {
    /// <summary>
    /// <seealso cref="ContentControl"/> which displays and priovides notifications 
    /// about an <see cref="EventDataItem"/> shown on a <see cref="Chart"/>.
    /// </summary>
    [ContentProperty("DataItem")]
    public class EventBullet : ContentControl {
        /// <summary>
        /// The event whose date, values, symbol and description the bullet draws and shows. Most
        /// render and balloon code reads it directly, so it must be set before the bullet is
        /// measured or hovered.
        /// </summary>
        public static readonly DependencyProperty DataItemProperty = DependencyProperty.Register(
            "DataItem", typeof(EventDataItem), typeof(EventBullet),
            new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// True while the pointer is over the bullet, as set by the mouse handlers. While it is
        /// true, CalculatedFill switches to the hover fill, and the property registers the same
        /// change callback as the shape properties.
        /// </summary>
        public static readonly DependencyProperty IsHighlightedProperty = DependencyProperty.Register(
            "IsHighlighted", typeof(bool), typeof(EventBullet),
            new PropertyMetadata(false, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Inherit, the default, defers to Chart.EventBulletType; any other value picks the shape
        /// directly.
        /// </summary>
        public static readonly DependencyProperty BulletTypeProperty = DependencyProperty.Register(
            "BulletType", typeof(EventBulletType), typeof(EventBullet),
            new PropertyMetadata(EventBulletType.Inherit, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Null means unset: CalculatedFill then falls back to the chart's fill and finally to
        /// opaque white.
        /// </summary>
        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            "Fill", typeof(Brush), typeof(EventBullet),
            new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Null means unset; a hover fill from here or from the chart replaces the normal fill
        /// while IsHighlighted is true.
        /// </summary>
        public static readonly DependencyProperty HoverFillProperty = DependencyProperty.Register(
            "HoverFill", typeof(Brush), typeof(EventBullet),
            new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Null means unset; the fallback chain ends in a fully transparent stroke, so by default
        /// shapes show no visible outline.
        /// </summary>
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            "Stroke", typeof(Brush), typeof(EventBullet),
            new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// NaN is the unset marker, not zero. Zero would be taken as an explicit thickness, while
        /// NaN sends CalculatedStrokeThickness to the chart and then to the per-type defaults.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            "StrokeThickness", typeof(double), typeof(EventBullet),
            new PropertyMetadata(Double.NaN, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Dash pattern used only for the edges of lines and bands; null means solid unless the
        /// chart supplies a pattern.
        /// </summary>
        public static readonly DependencyProperty StrokeDashArrayProperty = DependencyProperty.Register(
            "StrokeDashArray", typeof(DoubleCollection), typeof(EventBullet),
            new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Brush for symbol text; null falls back to the chart, then to opaque black.
        /// </summary>
        public static readonly DependencyProperty TextBrushProperty = DependencyProperty.Register(
            "TextBrush", typeof(Brush), typeof(EventBullet),
            new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Base marker size; NaN falls back to the chart's EventBulletSize and then to 15. Most
        /// shape dimensions are fractions of this value.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            "Size", typeof(double), typeof(EventBullet),
            new PropertyMetadata(Double.NaN, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Signed thickness of a band, measured from the anchor: a positive value extends down or
        /// right, a negative one up or left. Unlike the other appearance values, it has no chart
        /// fallback.
        /// </summary>
        public static readonly DependencyProperty BandWidthProperty = DependencyProperty.Register(
            "BandWidth", typeof(double), typeof(EventBullet),
            new PropertyMetadata(Double.NaN, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Nullable so that null can mean "take the chart's setting". The vertical line and
        /// vertical band types bypass it and always report on-axis.
        /// </summary>
        public static readonly DependencyProperty OnAxisProperty = DependencyProperty.Register(
            "OnAxis", typeof(bool?), typeof(EventBullet),
            new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)
        );
        /// <summary>
        /// Format passed to DateTime.ToString for the balloon dates; null or empty defers to the
        /// chart. No change callback is registered, since in this class the format feeds only
        /// FormattedDate and FormattedToDate.
        /// </summary>
        public static readonly DependencyProperty DateFormatStringProperty = DependencyProperty.Register(
            "DateFormatString", typeof(string), typeof(EventBullet),
            new PropertyMetadata(null)
        );
        /// <summary>
        /// Lets a single bullet opt out of the balloon. ShowBalloon does nothing unless this is
        /// Visible and the chart's ShowEventBalloons is on.
        /// </summary>
        public static readonly DependencyProperty BalloonVisibilityProperty = DependencyProperty.Register(
            "BalloonVisibility", typeof(Visibility), typeof(EventBullet),
            new PropertyMetadata(Visibility.Visible)
        );
        /// <summary>
        /// Written by ShowBalloon from DataItem.Date each time the balloon opens, and exposed
        /// through a getter-only wrapper.
        /// </summary>
        public static readonly DependencyProperty BalloonDateVisibilityProperty = DependencyProperty.Register(
            "BalloonDateVisibility", typeof(Visibility), typeof(EventBullet),
            new PropertyMetadata(Visibility.Visible)
        );
        /// <summary>
        /// Defaults to Collapsed, unlike the other parts; ShowBalloon makes it Visible only when
        /// the event has an end date.
        /// </summary>
        public static readonly DependencyProperty BalloonToDateVisibilityProperty = DependencyProperty.Register(
            "BalloonToDateVisibility", typeof(Visibility), typeof(EventBullet),
            new PropertyMetadata(Visibility.Collapsed)
        );
        /// <summary>
        /// Set by ShowBalloon to Visible only when the description is non-empty.
        /// </summary>
        public static readonly DependencyProperty BalloonDescriptionVisibilityProperty = DependencyProperty.Register(
            "BalloonDescriptionVisibility", typeof(Visibility), typeof(EventBullet),
            new PropertyMetadata(Visibility.Visible)
        );

        #region Private fields

        /// <summary>
        /// Created lazily on the first show and dropped on hide, so each hover after a leave builds
        /// a fresh Balloon.
        /// </summary>
        private Balloon _balloon;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EventBullet" /> class.
        /// </summary>
        public EventBullet() {
            // setup Canvas for bullet graphics
            ContentCanvas = new Canvas();
            // The canvas is the fixed Content. The ContentProperty attribute routes XAML child
            // content to DataItem instead, so markup does not replace the drawing surface.
            Content = ContentCanvas;
        }

        #endregion

        #region Chart and Graph references

        /// <summary>
        /// Gets or sets the reference chart.
        /// </summary>
        internal Chart Chart { get; set; }

        /// <summary>
        /// Gets or sets the reference graph. 
        /// May be null in case the bullet is displayed on the bottom of the chart.
        /// </summary>
        internal Graph Graph { get; set; }

        /// <summary>
        /// Drawing surface for every render method. RenderBullet clears it first, so shapes never
        /// pile up across measure passes. A Canvas reports no desired size for its children, which
        /// lets shapes sit at negative coordinates around the anchor point.
        /// </summary>
        private Canvas ContentCanvas { get; set; }

        #endregion

        #region DependencyProperties

        public EventDataItem DataItem {
            get { return (EventDataItem)GetValue(DataItemProperty); }
            set { SetValue(DataItemProperty, value); }
        }

        public bool IsHighlighted {
            get { return (bool)GetValue(IsHighlightedProperty); }
            set { SetValue(IsHighlightedProperty, value); }
        }

        public EventBulletType BulletType {
            get { return (EventBulletType)GetValue(BulletTypeProperty); }
            set { SetValue(BulletTypeProperty, value); }
        }

        /// <summary>
        /// Resolved shape: the bullet's own type unless it is Inherit, otherwise the chart's type.
        /// Reading it needs Chart set whenever BulletType is Inherit.
        /// </summary>
        public EventBulletType CalculatedBulletType {
            get { return BulletType != EventBulletType.Inherit ? BulletType : Chart.EventBulletType; }
        }

        public Brush Fill {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        /// <summary>
        /// Resolution order: hover fill while highlighted, then the bullet's own Fill, then the
        /// chart's fill, then opaque white. Example: if IsHighlighted is true but no hover fill
        /// exists anywhere, the normal Fill is used and highlighting shows no change.
        /// </summary>
        public Brush CalculatedFill {
            get {
                if (IsHighlighted && CalculatedHoverFill != null)
                    return CalculatedHoverFill;

                if (Fill != null)
                    return Fill;

                // in case of chart inheritance take event bullet fill from chart (if set)
                if (Chart != null && Chart.EventBulletFill != null)
                    return Chart.EventBulletFill;

                // A new brush is built on each read, so each caller gets its own default instance.
                return new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            }
        }

        public Brush HoverFill {
            get { return (Brush)GetValue(HoverFillProperty); }
            set { SetValue(HoverFillProperty, value); }
        }

        /// <summary>
        /// Returns null rather than a default, so that CalculatedFill can tell no hover fill exists
        /// and keep the normal fill.
        /// </summary>
        public Brush CalculatedHoverFill {
            get {
                if (HoverFill != null)
                    return HoverFill;

                // in case of chart inheritance take event bullet hover fill from chart (if set)
                if (Chart != null && Chart.EventBulletHoverFill != null)
                    return Chart.EventBulletHoverFill;

                return null;
            }
        }

        public Brush Stroke {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        /// <summary>
        /// Same own, chart, default chain as the fill.
        /// </summary>
        public Brush CalculatedStroke {
            get {
                if (Stroke != null)
                    return Stroke;

                // in case of chart inheritance take event bullet stroke from chart (if set)
                if (Chart != null && Chart.EventBulletStroke != null)
                    return Chart.EventBulletStroke;

                // Alpha 0 makes the default outline invisible, even though the stroke thickness
                // still resolves to a value.
                return new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            }
        }

        public double StrokeThickness {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        /// <summary>
        /// Own thickness first, then the chart's, then a default tied to the shape. Example at the
        /// default size 15: Round and Square give 1.25, triangles 1.5, arrows 0.5, and the
        /// remaining types such as Pin and Flag 1. Lines and bands use a fixed 0.5, and
        /// GraphHighlight uses 5.
        /// </summary>
        public double CalculatedStrokeThickness {
            get {
                if (!Double.IsNaN(StrokeThickness))
                    return StrokeThickness;

                // in case of chart inheritance take event bullet stroke thickness from chart (if set)
                if (Chart != null && !Double.IsNaN(Chart.EventBulletStrokeThickness))
                    return Chart.EventBulletStrokeThickness;

                switch (CalculatedBulletType) {
                    case EventBulletType.HorizontalLine:
                    case EventBulletType.VerticalLine:
                    case EventBulletType.HorizontalBand:
                    case EventBulletType.VerticalBand:
                        return 0.5;
                    case EventBulletType.GraphHighlight:
                        return 5;
                    case EventBulletType.Round:
                    case EventBulletType.Square:
                        return CalculatedSize / 12;
                    case EventBulletType.TriangleLeft:
                    case EventBulletType.TriangleRight:
                        return CalculatedSize / 10;
                    case EventBulletType.ArrowUp:
                    case EventBulletType.ArrowDown:
                        return CalculatedSize / 30;
                    default:
                        return CalculatedSize / 15;
                }
            }
        }

        public DoubleCollection StrokeDashArray {
            get { return (DoubleCollection)GetValue(StrokeDashArrayProperty); }
            set { SetValue(StrokeDashArrayProperty, value); }
        }

        /// <summary>
        /// Null means solid. The render methods copy these values into a new DoubleCollection for
        /// each line instead of assigning this instance.
        /// </summary>
        public DoubleCollection CalculatedStrokeDashArray {
            get {
                if (StrokeDashArray != null)
                    return StrokeDashArray;

                // in case of chart inheritance take event bullet stroke dash array from chart (if set)
                if (Chart != null && Chart.EventBulletStrokeDashArray != null)
                    return Chart.EventBulletStrokeDashArray;

                return null;
            }
        }

        public Brush TextBrush {
            get { return (Brush)GetValue(TextBrushProperty); }
            set { SetValue(TextBrushProperty, value); }
        }

        public Brush CalculatedTextBrush {
            get {
                if (TextBrush != null)
                    return TextBrush;

                // in case of chart inheritance take event bullet text brush from chart (if set)
                if (Chart != null && Chart.EventBulletTextBrush != null)
                    return Chart.EventBulletTextBrush;

                // Opaque black default, rebuilt on each read like the other defaults.
                return new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
            }
        }

        public double Size {
            get { return (double)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// Example: with Size NaN and the chart's EventBulletSize also NaN, the result is 15, and a
        /// Pin then uses a unit of 5.
        /// </summary>
        public double CalculatedSize {
            get {
                if (!Double.IsNaN(Size))
                    return Size;

                // in case of chart inheritance take event bullet size from chart (if set)
                if (Chart != null && !Double.IsNaN(Chart.EventBulletSize))
                    return Chart.EventBulletSize;

                return 15;
            }
        }

        /// <summary>
        /// Read as is by the band renderers; there is no resolved counterpart.
        /// </summary>
        public double BandWidth {
            get { return (double)GetValue(BandWidthProperty); }
            set { SetValue(BandWidthProperty, value); }
        }

        #endregion

        #region Mouse events

        /// <summary>
        /// Highlights first, then shows the balloon at the pointer position in ChartCanvas
        /// coordinates. Those are the same coordinates PositionBalloon writes into Canvas.Left/Top.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e) {
            base.OnMouseEnter(e);

            // highlight bullet
            IsHighlighted = true;

            ShowBalloon(e.GetPosition(Chart.ChartCanvas));
        }

        /// <summary>
        /// Keeps the balloon following the pointer. PositionBalloon returns at once while no
        /// balloon exists, so moves without an open balloon do nothing.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);

            PositionBalloon(e.GetPosition(Chart.ChartCanvas));
        }

        /// <summary>
        /// Reverses OnMouseEnter: clears the highlight and takes the balloon off the chart canvas.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e) {
            base.OnMouseLeave(e);

            IsHighlighted = false;

            HideBalloon();
        }

        /// <summary>
        /// Builds or reuses the balloon, styles it from the chart's StockChart balloon settings,
        /// positions it, and adds it to ChartCanvas once. The part visibilities are refreshed on
        /// every show, so they follow the current DataItem.
        /// </summary>
        private void ShowBalloon(Point position) {
            if (Chart.ShowEventBalloons && BalloonVisibility == Visibility.Visible) {
                // calculate visibility of elements
                SetValue(BalloonDateVisibilityProperty, DataItem.Date != null ? Visibility.Visible : Visibility.Collapsed);
                SetValue(BalloonToDateVisibilityProperty, DataItem.ToDate != null ? Visibility.Visible : Visibility.Collapsed);
                SetValue(BalloonDescriptionVisibilityProperty, !String.IsNullOrEmpty(DataItem.Description) ? Visibility.Visible : Visibility.Collapsed);


                // in case there is something to be displayed show the balloon
                if (BalloonDateVisibility == Visibility.Visible || BalloonDescriptionVisibility == Visibility.Visible) {
                    // Reached only when a date or a description is visible. An event with only an
                    // end date and no start date or description therefore opens no balloon.
                    if (_balloon == null)
                        _balloon = new Balloon();

                    // The DataContext is this bullet, so any bindings inside the balloon resolve
                    // against properties such as FormattedDate and the visibility values set
                    // above.
                    _balloon.DataContext = this;

                    // Styling is copied on every show, so changes to the StockChart balloon
                    // settings take effect on the next hover. This needs Chart.StockChart to be
                    // set.
                    _balloon.Background = Chart.StockChart.BalloonBackground;
                    _balloon.BorderBrush = Chart.StockChart.BalloonBorderBrush;
                    _balloon.BorderThickness = Chart.StockChart.BalloonBorderThickness;
                    _balloon.CornerRadius = Chart.StockChart.BalloonCornerRadius;
                    _balloon.Foreground = Chart.StockChart.BalloonForeground;
                    // A NaN font size leaves the balloon's font size as it is.
                    if (!Double.IsNaN(Chart.StockChart.BalloonFontSize))
                        _balloon.FontSize = Chart.StockChart.BalloonFontSize;

                    // Positioned before it is added, so its first appearance is already at the
                    // computed spot.
                    PositionBalloon(position);

                    // The large ZIndex keeps the balloon above canvas children with lower values.
                    _balloon.SetValue(Panel.ZIndexProperty, 32766);
                    // The Contains guard avoids a second Add, which WPF rejects for an element
                    // that already has a parent.
                    if (!Chart.ChartCanvas.Children.Contains(_balloon))
                        Chart.ChartCanvas.Children.Add(_balloon);
                }
            }
        }

        /// <summary>
        /// Places the balloon next to the pointer, flipping sides so it stays inside the plot area.
        /// </summary>
        private void PositionBalloon(Point position) {
            if (Chart.ShowEventBalloons && _balloon != null) {
                // DesiredSize is meaningful only after a measure; the plot's inner size is used as
                // the constraint.
                if (!_balloon.IsMeasureValid)
                    _balloon.Measure(Chart.PlotAreaInnerSize);

                // Pointer in the left half: the balloon starts 10 units to the right of it.
                // Pointer in the right half: the balloon's right edge sits on the pointer.
                // Example: plot width 600, balloon 150 wide, X = 450 gives Left = 300.
                if (position.X < Chart.PlotAreaInnerSize.Width / 2) {
                    // offset to right
                    _balloon.SetValue(Canvas.LeftProperty, position.X + 10);
                } else {
                    // offset to left
                    _balloon.SetValue(Canvas.LeftProperty, position.X - _balloon.DesiredSize.Width);
                }

                // Vertical clamp: Top stays at the pointer if the balloon fits below it; otherwise
                // the balloon's bottom is pinned to the plot's bottom. Example: plot height 300,
                // balloon 80 tall, Y = 250; 330 exceeds 300, so Top = 220.
                if (position.Y + _balloon.DesiredSize.Height <= Chart.PlotAreaInnerSize.Height) {
                    _balloon.SetValue(Canvas.TopProperty, position.Y);
                } else {
                    _balloon.SetValue(Canvas.TopProperty, Chart.PlotAreaInnerSize.Height - _balloon.DesiredSize.Height);

                }
            }
        }

        /// <summary>
        /// Removing and nulling the balloon means the next ShowBalloon creates and styles a new
        /// instance.
        /// </summary>
        private void HideBalloon() {
            if (Chart.ShowEventBalloons && _balloon != null) {
                Chart.ChartCanvas.Children.Remove(_balloon);
                _balloon = null;
            }
        }

        #endregion

        #region Date time

        public bool? OnAxis {
            get { return (bool?)GetValue(OnAxisProperty); }
            set { SetValue(OnAxisProperty, value); }
        }

        /// <summary>
        /// Vertical lines and bands always count as on-axis. Otherwise an explicit OnAxis wins,
        /// then the chart's EventBulletOnAxis, and the result is false when there is no chart.
        /// </summary>
        public bool CalculatedOnAxis {
            get {
                if (CalculatedBulletType == EventBulletType.VerticalBand || CalculatedBulletType == EventBulletType.VerticalLine)
                    return true;

                if (OnAxis != null)
                    return OnAxis.Value;

                // in case of chart inheritance take on axis info from chart (if set)
                return Chart != null && Chart.EventBulletOnAxis;
            }
        }

        public string DateFormatString {
            get { return (string)GetValue(DateFormatStringProperty); }
            set { SetValue(DateFormatStringProperty, value); }
        }

        /// <summary>
        /// An empty string counts as unset here. The chart's value, by contrast, is returned as is
        /// even when it is null or empty.
        /// </summary>
        public string CalculatedDateFormatString {
            get {
                if (!String.IsNullOrEmpty(DateFormatString))
                    return DateFormatString;

                // in case of chart inheritance take information from chart (if set)
                if (Chart != null)
                    return Chart.EventBulletDateFormatString;

                // An empty format makes DateTime.ToString use its general format.
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string when the event has no start date; needs DataItem set.
        /// </summary>
        public string FormattedDate {
            get {
                if (DataItem.Date != null)
                    return DataItem.Date.Value.ToString(CalculatedDateFormatString);

                return String.Empty;
            }
        }

        /// <summary>
        /// Uses the same format as the start date, and returns an empty string without an end date.
        /// </summary>
        public string FormattedToDate {
            get {
                if (DataItem.ToDate != null)
                    return DataItem.ToDate.Value.ToString(CalculatedDateFormatString);

                return String.Empty;
            }
        }

        #endregion

        public Visibility BalloonVisibility {
            get { return (Visibility)GetValue(BalloonVisibilityProperty); }
            set { SetValue(BalloonVisibilityProperty, value); }
        }

        /// <summary>
        /// Getter only; the value is written with SetValue inside ShowBalloon.
        /// </summary>
        public Visibility BalloonDateVisibility {
            get { return (Visibility)GetValue(BalloonDateVisibilityProperty); }
        }

        public Visibility BalloonToDateVisibility {
            get { return (Visibility)GetValue(BalloonToDateVisibilityProperty); }
        }

        public Visibility BalloonDescriptionVisibility {
            get { return (Visibility)GetValue(BalloonDescriptionVisibilityProperty); }
        }

        /// <summary>
        /// When true, round, square and triangle shapes are drawn above the anchor instead of
        /// centred on it, and an up arrow is lifted above its anchor.
        /// </summary>
        internal bool Stacked { get; set; }

        /// <summary>
        /// Redraws on every measure pass, before the base measure, so the ContentControl measures
        /// the freshly built canvas. Anything that invalidates measure therefore rebuilds all
        /// shapes.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) {
            RenderBullet();

            return base.MeasureOverride(availableSize);
        }

        #region Rendering

        /// <summary>
        /// Dispatches on the resolved bullet type; types with no case of their own fall through to
        /// RenderSign.
        /// </summary>
        private void RenderBullet() {
            // Clearing first makes each render a full rebuild rather than an update.
            ContentCanvas.Children.Clear();

            EventBulletType calculatedEventType = BulletType != EventBulletType.Inherit ? BulletType : Chart.EventBulletType;

            switch (calculatedEventType) {
                case EventBulletType.Pin:
                    RenderPin();
                    break;
                case EventBulletType.Flag:
                    RenderFlag();
                    break;
                case EventBulletType.HorizontalLine:
                    RenderHorizontalLine();
                    break;
                case EventBulletType.VerticalLine:
                    RenderVerticalLine();
                    break;
                case EventBulletType.Round:
                    RenderRoundBullet();
                    break;
                case EventBulletType.Square:
                    RenderSquareBullet();
                    break;
                case EventBulletType.TriangleLeft:
                case EventBulletType.TriangleRight:
                    RenderTriangle(calculatedEventType);
                    break;
                case EventBulletType.ArrowUp:
                case EventBulletType.ArrowDown:
                    RenderArrow(calculatedEventType);
                    break;
                // Bands set a clip first, so their plot-wide rectangles and lines stay within the
                // plot area.
                case EventBulletType.HorizontalBand:
                    SetBandClip();
                    RenderHorizontalBand();
                    break;
                // GraphHighlight shares the vertical band geometry; RenderVerticalBand checks the
                // type to leave it unfilled and without edge lines.
                case EventBulletType.VerticalBand:
                case EventBulletType.GraphHighlight:
                    SetBandClip();
                    RenderVerticalBand();
                    break;
                default:
                    RenderSign();
                    break;
            }
        }

        /// <summary>
        /// The clip rectangle covers the plot's inner area in the bullet's own coordinates:
        /// subtracting the bullet's Canvas.Left/Top moves the origin back to the plot's corner.
        /// Example: Left = 120, Top = 40, plot 500 by 300 gives Rect(-120, -40, 500, 300).
        /// </summary>
        private void SetBandClip() {
            ContentCanvas.Clip = new RectangleGeometry() {
                Rect = new Rect(
                    -(double)GetValue(Canvas.LeftProperty),
                    -(double)GetValue(Canvas.TopProperty),
                    Chart.PlotAreaInnerSize.Width,
                    Chart.PlotAreaInnerSize.Height
                )
            };
        }

        /// <summary>
        /// Draws a short stem rising from the anchor with a filled circle on top. Example at size
        /// 15: the unit is 3, the stem runs from 0 to -3, and the circle is centred at -9 with
        /// radius 6, so it spans -15 to -3 and meets the stem's end.
        /// </summary>
        private void RenderSign() {
            double bulletSize = CalculatedSize / 5;

            // because the event GeometryGroup.AddGeometry()-based addition of the geometry does not work, we need to use nested
            // GeometryCollections via GeometryGroup.Children.Add()
            GeometryGroup gg = new GeometryGroup();
            gg.Children.Add(new LineGeometry {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, -bulletSize)
            });
            gg.Children.Add(new EllipseGeometry {
                Center = new Point(0, -bulletSize * 3),
                RadiusX = bulletSize * 2,
                RadiusY = bulletSize * 2
            });

            // Stem and circle share one Path, so a single fill, stroke and thickness apply to
            // both.
            var path = new System.Windows.Shapes.Path();
            path.Data = gg;
            path.Fill = CalculatedFill;
            path.Stroke = CalculatedStroke;
            path.StrokeThickness = CalculatedStrokeThickness;

            ContentCanvas.Children.Add(path);

            // render symbol
            if (!String.IsNullOrEmpty(DataItem.Symbol)) {
                // The font size is 2.5 units (7.5 at size 15), and the text is then centred on the
                // circle's centre.
                TextBlock symbol = new TextBlock {
                    Text = DataItem.Symbol,
                    FontFamily = new FontFamily("Sans-serif"),
                    FontSize = bulletSize * 2.5,
                    Foreground = CalculatedTextBrush
                };
                // Measured with unlimited space, so its natural size can be used to centre it.
                symbol.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                symbol.SetValue(Canvas.LeftProperty, -TextBlockHelper.GetDesiredSize(symbol).Width / 2);
                symbol.SetValue(Canvas.TopProperty, -bulletSize * 3 - TextBlockHelper.GetDesiredSize(symbol).Height / 2);

                ContentCanvas.Children.Add(symbol);
            }
        }

        /// <summary>
        /// Draws a closed pentagon whose point sits on the anchor and whose body rises above it. At
        /// size 15 the unit is 5: tip at (0,0), shoulders at y -5, top edge at y -15, width 10.
        /// </summary>
        private void RenderPin() {
            double bulletSize = CalculatedSize / 3;

            PathGeometry pathGeometry = new PathGeometry();
            PathFigure pathfigure = new PathFigure();
            pathfigure.StartPoint = new Point(0, 0);

            pathfigure.IsClosed = true;
            pathfigure.IsFilled = true;
            pathfigure.Segments.Add(new LineSegment { Point = new Point(bulletSize, -bulletSize) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(bulletSize, -bulletSize * 3) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(-bulletSize, -bulletSize * 3) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(-bulletSize, -bulletSize) });

            pathGeometry.Figures.Add(pathfigure);

            var path = new System.Windows.Shapes.Path();
            path.Data = pathGeometry;
            path.Fill = CalculatedFill;
            path.Stroke = CalculatedStroke;
            path.StrokeThickness = CalculatedStrokeThickness;

            ContentCanvas.Children.Add(path);

            // render symbol
            if (!String.IsNullOrEmpty(DataItem.Symbol)) {
                // The symbol font is 1.8 units, and the text is centred horizontally at y = -1.8
                // units (-9 at size 15), inside the body.
                TextBlock symbol = new TextBlock {
                    Text = DataItem.Symbol,
                    FontFamily = new FontFamily("Sans-serif"),
                    FontSize = bulletSize * 1.8,
                    Foreground = CalculatedTextBrush
                };
                symbol.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                symbol.SetValue(Canvas.LeftProperty, -TextBlockHelper.GetDesiredSize(symbol).Width / 2);
                symbol.SetValue(Canvas.TopProperty, -bulletSize * 1.8 - TextBlockHelper.GetDesiredSize(symbol).Height / 2);

                ContentCanvas.Children.Add(symbol);
            }
        }

        /// <summary>
        /// Draws a pole three units tall from the anchor with a two-unit-wide cloth hanging from
        /// its top. The figure is not closed, so the stroke does not run back to the anchor, while
        /// the fill still covers the cloth, whose implicit closing edge lies on the pole.
        /// </summary>
        private void RenderFlag() {
            double bulletSize = CalculatedSize / 3;

            PathGeometry pathGeometry = new PathGeometry();
            PathFigure pathfigure = new PathFigure();
            pathfigure.StartPoint = new Point(0, 0);
            pathfigure.IsFilled = true;
            pathfigure.Segments.Add(new LineSegment { Point = new Point(0, -bulletSize * 3) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(bulletSize * 2, -bulletSize * 3) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(bulletSize * 2, -bulletSize) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(0, -bulletSize) });

            pathGeometry.Figures.Add(pathfigure);

            var path = new System.Windows.Shapes.Path();
            path.Data = pathGeometry;
            path.Fill = CalculatedFill;
            path.Stroke = CalculatedStroke;
            path.StrokeThickness = CalculatedStrokeThickness;

            ContentCanvas.Children.Add(path);

            // render symbol
            if (!String.IsNullOrEmpty(DataItem.Symbol)) {
                TextBlock symbol = new TextBlock {
                    Text = DataItem.Symbol,
                    FontFamily = new FontFamily("Sans-serif"),
                    FontSize = bulletSize * 1.8,
                    Foreground = CalculatedTextBrush
                };
                symbol.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                // The symbol is centred on the cloth: x = 1 unit, y = -2 units (5 and -10 at size
                // 15).
                symbol.SetValue(Canvas.LeftProperty, bulletSize - TextBlockHelper.GetDesiredSize(symbol).Width / 2);
                symbol.SetValue(Canvas.TopProperty, -bulletSize * 2 - TextBlockHelper.GetDesiredSize(symbol).Height / 2);

                ContentCanvas.Children.Add(symbol);
            }
        }

        /// <summary>
        /// Draws a line across the whole plot width at the anchor's height. Its ends are the plot's
        /// left and right edges in local coordinates: with Left = 120 and plot width 500, X runs
        /// from -120 to 380.
        /// </summary>
        private void RenderHorizontalLine() {
            // calculate range
            double valueX1 = -(double)GetValue(Canvas.LeftProperty);
            double valueX2 = Chart.PlotAreaInnerSize.Width - (double)GetValue(Canvas.LeftProperty);

            // Canvas.Left defaults to NaN, so a bullet not yet positioned on a canvas draws
            // nothing here.
            if (!Double.IsNaN(valueX1) && !Double.IsNaN(valueX2)) {
                // bullet line
                var bulletLine = new Line {
                    Stroke = CalculatedStroke,
                    StrokeThickness = CalculatedStrokeThickness,
                    X1 = valueX1,
                    Y1 = 0,
                    X2 = valueX2,
                    Y2 = 0,
                };
                // we need to set separately, because bulletLine.StrokeDashArray = CalculatedStrokeDashArray; did not seem to work
                if (CalculatedStrokeDashArray != null) {
                    // A fresh collection for each line, filled with the resolved dash values.
                    DoubleCollection coll = new DoubleCollection();
                    foreach (double dValue in CalculatedStrokeDashArray) {
                        coll.Add(dValue);
                    }
                    bulletLine.StrokeDashArray = coll;
                }
                ContentCanvas.Children.Add(bulletLine);

                // bullet line hit area
                ContentCanvas.Children.Add(new Line {
                    Stroke = new SolidColorBrush(Colors.Transparent),
                    StrokeThickness = 5,
                    X1 = valueX1,
                    Y1 = 0,
                    X2 = valueX2,
                    Y2 = 0,
                });

                // render symbol
                if (!String.IsNullOrEmpty(DataItem.Symbol)) {
                    TextBlock symbol = new TextBlock {
                        Text = DataItem.Symbol,
                        FontFamily = new FontFamily("Sans-serif"),
                        FontSize = 10,
                        Foreground = CalculatedTextBrush
                    };
                    symbol.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                    // The symbol starts 3 units in from the plot's left edge, and its bottom rests
                    // on the line.
                    symbol.SetValue(Canvas.LeftProperty, -(double)GetValue(Canvas.LeftProperty) + 3);
                    symbol.SetValue(Canvas.TopProperty, -TextBlockHelper.GetDesiredSize(symbol).Height);

                    ContentCanvas.Children.Add(symbol);
                }
            }
        }

        /// <summary>
        /// Vertical counterpart spanning the full plot height at the anchor's X. It uses the same
        /// NaN guard, dash copy and transparent hit line, but draws no symbol.
        /// </summary>
        private void RenderVerticalLine() {
            // calculate range
            double valueY1 = -(double)GetValue(Canvas.TopProperty);
            double valueY2 = Chart.PlotAreaInnerSize.Height - (double)GetValue(Canvas.TopProperty);

            if (!Double.IsNaN(valueY1) && !Double.IsNaN(valueY2)) {
                // bullet line
                var bulletLine = new Line {
                    Stroke = CalculatedStroke,
                    StrokeThickness = CalculatedStrokeThickness,
                    X1 = 0,
                    Y1 = valueY1,
                    X2 = 0,
                    Y2 = valueY2,
                };
                // we need to set separately, because bulletLine.StrokeDashArray = CalculatedStrokeDashArray; did not seem to work
                if (CalculatedStrokeDashArray != null) {
                    DoubleCollection coll = new DoubleCollection();
                    foreach (double dValue in CalculatedStrokeDashArray) {
                        coll.Add(dValue);
                    }
                    bulletLine.StrokeDashArray = coll;
                }
                ContentCanvas.Children.Add(bulletLine);

                // bullet line hit area
                ContentCanvas.Children.Add(new Line {
                    Stroke = new SolidColorBrush(Colors.Transparent),
                    StrokeThickness = 5,
                    X1 = 0,
                    Y1 = valueY1,
                    X2 = 0,
                    Y2 = valueY2,
                });
            }
        }

        /// <summary>
        /// Circle of diameter CalculatedSize, centred horizontally on the anchor. It is centred
        /// vertically as well, or rests on the anchor when Stacked. Example at size 15: Top is
        /// -7.5, or -15 when stacked.
        /// </summary>
        private void RenderRoundBullet() {
            Ellipse ellipse = new Ellipse() {
                Stroke = CalculatedStroke,
                StrokeThickness = CalculatedStrokeThickness,
                Fill = CalculatedFill,
                Width = CalculatedSize,
                Height = CalculatedSize
            };
            ellipse.SetValue(Canvas.LeftProperty, -CalculatedSize / 2);
            ellipse.SetValue(Canvas.TopProperty, -CalculatedSize / (Stacked ? 1 : 2));

            ContentCanvas.Children.Add(ellipse);
        }

        /// <summary>
        /// Square counterpart of the round bullet, with the same placement rule.
        /// </summary>
        private void RenderSquareBullet() {
            Rectangle rectangle = new Rectangle() {
                Stroke = CalculatedStroke,
                StrokeThickness = CalculatedStrokeThickness,
                Fill = CalculatedFill,
                Width = CalculatedSize,
                Height = CalculatedSize
            };
            rectangle.SetValue(Canvas.LeftProperty, -CalculatedSize / 2);
            rectangle.SetValue(Canvas.TopProperty, -CalculatedSize / (Stacked ? 1 : 2));

            ContentCanvas.Children.Add(rectangle);
        }

        /// <summary>
        /// Draws an isosceles triangle with its tip on the anchor. Direction +1 puts the body to
        /// the right, so the tip points left; -1 mirrors it. At size 15 the unit is 7.5, giving a
        /// 15 by 15 triangle.
        /// </summary>
        private void RenderTriangle(EventBulletType type) {
            double bulletSize = CalculatedSize / 2;
            int direction = (type == EventBulletType.TriangleLeft) ? 1 : -1;

            PathGeometry pathGeometry = new PathGeometry();
            PathFigure pathfigure = new PathFigure();
            pathfigure.StartPoint = new Point(0, 0);

            pathfigure.IsClosed = true;
            pathfigure.IsFilled = true;
            pathfigure.Segments.Add(new LineSegment { Point = new Point(direction * bulletSize * 2, -bulletSize) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(direction * bulletSize * 2, bulletSize) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(0, 0) });
            pathGeometry.Figures.Add(pathfigure);

            var path = new System.Windows.Shapes.Path();
            path.Data = pathGeometry;
            path.Fill = CalculatedFill;
            path.Stroke = CalculatedStroke;
            path.StrokeThickness = CalculatedStrokeThickness;

            // Stacked shifts the triangle half its width toward its tip and up one unit, so it
            // sits centred above the anchor. A left triangle then spans x -7.5 to 7.5 and y -15 to
            // 0.
            if (Stacked) {
                path.RenderTransform = new TranslateTransform {
                    X = -direction * bulletSize,
                    Y = -bulletSize
                };
            }

            ContentCanvas.Children.Add(path);
        }

        /// <summary>
        /// Draws a block arrow with its tip on the anchor. Screen Y grows downward, so ArrowUp
        /// (direction +1) extends the body below the tip and points up, while ArrowDown mirrors it.
        /// At size 15 the unit is 2.5: the head is 15 wide and 6.25 deep, the shaft 7.5 wide, and
        /// the total length 15.
        /// </summary>
        private void RenderArrow(EventBulletType type) {
            double bulletSize = CalculatedSize / 6;
            int direction = (type == EventBulletType.ArrowUp) ? 1 : -1;

            PathGeometry pathGeometry = new PathGeometry();
            PathFigure pathfigure = new PathFigure();
            pathfigure.StartPoint = new Point(0, 0);

            pathfigure.IsClosed = true;
            pathfigure.IsFilled = true;
            pathfigure.Segments.Add(new LineSegment { Point = new Point(bulletSize * 3, direction * bulletSize * 2.5) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(bulletSize * 1.5, direction * bulletSize * 2.5) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(bulletSize * 1.5, direction * bulletSize * 6) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(-bulletSize * 1.5, direction * bulletSize * 6) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(-bulletSize * 1.5, direction * bulletSize * 2.5) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(-bulletSize * 3, direction * bulletSize * 2.5) });
            pathfigure.Segments.Add(new LineSegment { Point = new Point(0, 0) });

            pathGeometry.Figures.Add(pathfigure);

            var path = new System.Windows.Shapes.Path();
            path.Data = pathGeometry;
            path.Fill = CalculatedFill;
            path.Stroke = CalculatedStroke;
            path.StrokeThickness = CalculatedStrokeThickness;

            ContentCanvas.Children.Add(path);

            // render symbol
            if (!String.IsNullOrEmpty(DataItem.Symbol)) {
                TextBlock symbol = new TextBlock {
                    Text = DataItem.Symbol,
                    FontFamily = new FontFamily("Sans-serif"),
                    FontSize = bulletSize * 3,
                    Foreground = CalculatedTextBrush
                };
                symbol.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                symbol.SetValue(Canvas.LeftProperty, -TextBlockHelper.GetDesiredSize(symbol).Width / 2);
                // The symbol sits on the shaft just past the head: for an up arrow its top is at
                // +2 units, and for a down arrow its bottom is at -2 units.
                symbol.SetValue(Canvas.TopProperty, direction * bulletSize * 2 - (direction < 0 ? TextBlockHelper.GetDesiredSize(symbol).Height : 0));

                ContentCanvas.Children.Add(symbol);
            }

            // The transform applies to the whole canvas, so the symbol moves with the arrow. A
            // lift of CalculatedSize equals the arrow's full length of six units.
            if ((Stacked || CalculatedOnAxis) && type == EventBulletType.ArrowUp) {
                // move the upward arrow above its anchor point
                ContentCanvas.RenderTransform = new TranslateTransform { X = 0, Y = -CalculatedSize };
            }
        }

        /// <summary>
        /// Draws a full-width band between the anchor and BandWidth, with a line along each long
        /// edge.
        /// </summary>
        private void RenderHorizontalBand() {
            // calculate start and end of line (horizontal)
            double valueX1 = -(double)GetValue(Canvas.LeftProperty);
            double valueX2 = Chart.PlotAreaInnerSize.Width - (double)GetValue(Canvas.LeftProperty);

            if (!Double.IsNaN(valueX1) && !Double.IsNaN(valueX2)) {
                // Min and max allow a signed BandWidth: -20 gives Y from -20 to 0, and 20 gives 0
                // to 20. The rectangle's height is the absolute value.
                double valueY1 = Math.Min(0, BandWidth);
                double valueY2 = Math.Max(0, BandWidth);

                // band
                var band = new Rectangle {
                    Fill = CalculatedFill,
                    Height = Math.Abs(BandWidth),
                    Width = Chart.PlotAreaInnerSize.Width
                };
                // The band starts at the plot's left edge in local coordinates and is as wide as
                // the plot.
                band.SetValue(Canvas.LeftProperty, valueX1);
                band.SetValue(Canvas.TopProperty, valueY1);

                ContentCanvas.Children.Add(band);

                // bullet line1
                var bulletLine1 = new Line {
                    Stroke = CalculatedStroke,
                    StrokeThickness = CalculatedStrokeThickness,
                    X1 = valueX1,
                    Y1 = valueY1,
                    X2 = valueX2,
                    Y2 = valueY1,
                };
                if (CalculatedStrokeDashArray != null) {
                    DoubleCollection coll = new DoubleCollection();
                    foreach (double dValue in CalculatedStrokeDashArray) {
                        coll.Add(dValue);
                    }
                    bulletLine1.StrokeDashArray = coll;
                }
                ContentCanvas.Children.Add(bulletLine1);

                // bullet line2
                var bulletLine2 = new Line {
                    Stroke = CalculatedStroke,
                    StrokeThickness = CalculatedStrokeThickness,
                    X1 = valueX1,
                    Y1 = valueY2,
                    X2 = valueX2,
                    Y2 = valueY2,
                };
                if (CalculatedStrokeDashArray != null) {
                    DoubleCollection coll = new DoubleCollection();
                    foreach (double dValue in CalculatedStrokeDashArray) {
                        coll.Add(dValue);
                    }
                    bulletLine2.StrokeDashArray = coll;
                }
                ContentCanvas.Children.Add(bulletLine2);

                // render symbol
                if (!String.IsNullOrEmpty(DataItem.Symbol)) {
                    TextBlock symbol = new TextBlock {
                        Text = DataItem.Symbol,
                        FontFamily = new FontFamily("Sans-serif"),
                        FontSize = 10,
                        Foreground = CalculatedTextBrush
                    };
                    symbol.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                    // The symbol sits 3 units in from the plot's left edge, just above the band's
                    // upper edge.
                    symbol.SetValue(Canvas.LeftProperty, valueX1 + 3);
                    symbol.SetValue(Canvas.TopProperty, valueY1 - TextBlockHelper.GetDesiredSize(symbol).Height);

                    ContentCanvas.Children.Add(symbol);
                }
            }
        }

        /// <summary>
        /// Draws a full-height band between the anchor's X and BandWidth. It is also used for
        /// GraphHighlight, which keeps the band transparent and drops the edge lines.
        /// </summary>
        private void RenderVerticalBand() {
            // calculate start and end of line (vertical)
            double valueY1 = -(double)GetValue(Canvas.TopProperty);
            double valueY2 = Chart.PlotAreaInnerSize.Height - (double)GetValue(Canvas.TopProperty);

            if (!Double.IsNaN(valueY1) && !Double.IsNaN(valueY2)) {
                // Same signed handling as the horizontal band: BandWidth -8 gives X from -8 to 0.
                double valueX1 = Math.Min(0, BandWidth);
                double valueX2 = Math.Max(0, BandWidth);

                // band
                var band = new Rectangle {
                    Fill = CalculatedBulletType == EventBulletType.VerticalBand ? CalculatedFill : new SolidColorBrush(Colors.Transparent),
                    Width = Math.Abs(BandWidth),
                    Height = Chart.PlotAreaInnerSize.Height,
                };
                // The band rectangle is added even when transparent; a transparent brush still
                // takes hit tests, so GraphHighlight gets a hover area as wide as the band.
                band.SetValue(Canvas.LeftProperty, valueX1);
                band.SetValue(Canvas.TopProperty, valueY1);

                ContentCanvas.Children.Add(band);

                if (CalculatedBulletType == EventBulletType.VerticalBand) {
                    // bullet line1
                    var bulletLine1 = new Line {
                        Stroke = CalculatedStroke,
                        StrokeThickness = CalculatedStrokeThickness,
                        X1 = valueX1,
                        Y1 = valueY1,
                        X2 = valueX1,
                        Y2 = valueY2,
                    };
                    if (CalculatedStrokeDashArray != null) {
                        DoubleCollection coll = new DoubleCollection();
                        foreach (double dValue in CalculatedStrokeDashArray) {
                            coll.Add(dValue);
                        }
                        bulletLine1.StrokeDashArray = coll;
                    }
                    ContentCanvas.Children.Add(bulletLine1);

                    // bullet line2
                    var bulletLine2 = new Line {
                        Stroke = CalculatedStroke,
                        StrokeThickness = CalculatedStrokeThickness,
                        X1 = valueX2,
                        Y1 = valueY1,
                        X2 = valueX2,
                        Y2 = valueY2,
                    };
                    if (CalculatedStrokeDashArray != null) {
                        DoubleCollection coll = new DoubleCollection();
                        foreach (double dValue in CalculatedStrokeDashArray) {
                            coll.Add(dValue);
                        }
                        bulletLine2.StrokeDashArray = coll;
                    }
                    ContentCanvas.Children.Add(bulletLine2);
                }

                // bullet line for highlight
                if (Math.Abs(BandWidth) < 5) {
                    // For bands under 5 units wide, a transparent 5-unit line down the middle
                    // widens the hover target. Example: BandWidth 2 gives X from 0 to 2, with the
                    // line at X 1.
                    ContentCanvas.Children.Add(new Line {
                        Stroke = new SolidColorBrush(Colors.Transparent),
                        StrokeThickness = 5,
                        X1 = (valueX1 + valueX2) / 2,
                        Y1 = valueY1,
                        X2 = (valueX1 + valueX2) / 2,
                        Y2 = valueY2,
                    });
                }
            }
        }

        #endregion

        #region Check if in view

        /// <summary>
        /// Checks if the event is within the specified range.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="minValue">The minimum value for this graph's value axis.</param>
        /// <param name="maxValue">The maximum value for this graph's value axis.</param>
        public bool IsInView(DateTime startDate, DateTime endDate, double minValue, double maxValue) {
            // Both the time test and the value test must pass.
            return IsInView(startDate, endDate) && IsInView(minValue, maxValue);
        }

        /// <summary>
        /// Checks if the event is within the specified range for the time only.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        public bool IsInView(DateTime startDate, DateTime endDate) {
            // events with no date are always displayed
            if (DataItem.Date == null)
                return true;

            // check start and end date
            if (DataItem.Date != null && DataItem.Date.Value >= startDate && DataItem.Date.Value <= endDate)
                return true;

            // check end date (only when secondary (end) date exists)
            if (DataItem.ToDate != null && DataItem.ToDate.Value >= startDate && DataItem.ToDate.Value <= endDate)
                return true;

            // if there is a start and an end date and the event spans the whole view, it will be in view 
            // (e.g. end = 10, start = 1, view range start = 3, view range end = 4)
            if (DataItem.Date != null && DataItem.ToDate != null
                    && ((DataItem.Date.Value < startDate && DataItem.ToDate.Value > endDate)
                        || (DataItem.ToDate.Value < startDate && DataItem.Date.Value > endDate))) {
                // Reached when neither end falls inside the view but the event covers it, in
                // either order. For example, Date 10 and ToDate 1 against a view of 3 to 4 passes
                // the second test. An event without a start date never gets this far, since it
                // returned true earlier.
                return true;
            }

            // Any other case is out of view, including a start date outside the view with no end
            // date.
            return false;
        }

        /// <summary>
        /// Checks if the event is within the specified range.
        /// </summary>
        /// <param name="minValue">The minimum value for this graph's value axis.</param>
        /// <param name="maxValue">The maximum value for this graph's value axis.</param>
        public bool IsInView(double minValue, double maxValue) {
            // events with no value are always displayed
            if (Double.IsNaN(DataItem.Value) && Double.IsNaN(DataItem.PercentValue))
                return true;

            // check start value
            if (!Double.IsNaN(DataItem.Value) && DataItem.Value >= minValue && DataItem.Value <= maxValue)
                return true;

            // check end value (only when it exists)
            if (!Double.IsNaN(DataItem.ToValue) && DataItem.ToValue >= minValue && DataItem.ToValue <= maxValue)
                return true;

            // if there is a start and an end value and the event spans the whole view, it will be in view 
            // (e.g. end = 10, start = 1, view range start = 3, view range end = 4)
            if (!Double.IsNaN(DataItem.Value) && !Double.IsNaN(DataItem.ToValue)) {
                // Spanning test for the plain values, accepting either order of Value and ToValue.
                if ((DataItem.Value < minValue && DataItem.ToValue > maxValue)
                    || (DataItem.ToValue < minValue && DataItem.Value > maxValue)) {
                    return true;
                }
            }

            // check percent start value
            if (!Double.IsNaN(DataItem.PercentValue) && DataItem.PercentValue >= minValue && DataItem.PercentValue <= maxValue)
                return true;

            // check percent end value (only when it exists)
            if (!Double.IsNaN(DataItem.ToPercentValue) && DataItem.ToPercentValue >= minValue && DataItem.ToPercentValue <= maxValue)
                return true;

            // if there is a start and an end percent value and the event spans the whole view, it will be in view 
            // (e.g. end = 10, start = 1, view range start = 3, view range end = 4)
            if (!Double.IsNaN(DataItem.PercentValue) && !Double.IsNaN(DataItem.ToPercentValue)) {
                // The percent pair is tested against the same min and max as the plain values. An
                // event with only percent values passes the plain-value checks without a match and
                // is decided here.
                if ((DataItem.PercentValue < minValue && DataItem.ToPercentValue > maxValue)
                    || (DataItem.ToPercentValue < minValue && DataItem.PercentValue > maxValue)) {
                    return true;
                }
            }
            // False only when no present value or pair meets the range; an event with both Value
            // and PercentValue set is in view if either one passes.
            return false;
        }

        #endregion
    }
}
