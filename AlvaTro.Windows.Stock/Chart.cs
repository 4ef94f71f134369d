using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using AlvaTro.Windows.Stock.Primitives;
using AlvaTro.Windows.Stock.Data;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlvaTro.Windows.Stock.Util;
using System.Windows.Input;
using System.Diagnostics;
using System.Security.Permissions;
using System.Security;

namespace AlvaTro.Windows.Stock
{
    /// <summary>
    /// A chart that contains any number of <see cref="Graph"/>s along with their axes, the data grid and the plot area.
    /// </summary>
    [TemplatePart(Name = "PART_ChartCanvas", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_MainPanel", Type = typeof(Panel))]
    [ContentProperty("Graphs")]
    public class Chart : Control
    {
        private Canvas _chartCanvas;
        private Panel _mainPanel;
        private ObservableCollection<Graph> _graphs = new ObservableCollection<Graph>();
        private double _prevPosition;
        private bool _chartCanvasIsMouseCaptured;
        private bool _chartSetupInvalid = true;
        private bool _comparisonGraphsInvalid = true;
        internal int _isArranging;
        private PlotArea _plotArea;
        private Canvas _legendCanvas = new Canvas();
        private ObservableCollection<EventBullet> _eventBullets = new ObservableCollection<EventBullet>();
        internal bool _showUnregisteredLabel;

        private void AddUnregisterredLabel()
        {
            if (ChartCanvas != null)
            {
                TextBlock linkText = new TextBlock();
                Hyperlink link = new Hyperlink(new System.Windows.Documents.Run("chart by alvaTro.example"));
                link.NavigateUri = new Uri("http://wpf.alvatro.example/?lbs");
                link.TargetName = "_blank";
                linkText.Inlines.Add(link);
                link.FontFamily = System.Windows.SystemFonts.MessageFontFamily;
                link.FontSize = 11;
                link.Foreground = Brushes.Black;
                link.TextDecorations = null;

                // Brushes.White is frozen and cannot be modified, so a clone is made before its
                // opacity is changed.
                linkText.Background = Brushes.White.Clone();
                linkText.Background.Opacity = 0.3d;
                linkText.Padding = new Thickness(3);
                linkText.Margin = new Thickness(2);
                linkText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                linkText.VerticalAlignment = System.Windows.VerticalAlignment.Top;


                // The click handler is attached only when a FullTrust demand succeeds. Under
                // partial trust the SecurityException is swallowed and the link does nothing when
                // clicked.
                try
                {
                    NamedPermissionSet psFullTrust = new NamedPermissionSet("FullTrust");
                    psFullTrust.Demand();
                    link.Click += new RoutedEventHandler(link_Click);
                }
                catch (SecurityException)
                {
                }


                link.MouseEnter += new System.Windows.Input.MouseEventHandler(link_MouseEnter);
                link.MouseLeave += new System.Windows.Input.MouseEventHandler(link_MouseLeave);

                linkText.SetValue(Grid.ColumnProperty, 0);
                linkText.SetValue(Grid.RowProperty, 0);
                linkText.SetValue(Grid.ColumnSpanProperty, 3);
                linkText.SetValue(Grid.RowSpanProperty, 3);
                // Int16.MaxValue - 1 is 32766, above the axes at 25000.
                linkText.SetValue(Panel.ZIndexProperty, Int16.MaxValue - 1);

                ChartCanvas.Children.Add(linkText);
            }
        }

        private void link_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The demand is repeated at click time, and Process.Start runs only if it passes.
                NamedPermissionSet psFullTrust = new NamedPermissionSet("FullTrust");
                psFullTrust.Demand();
                Process.Start(((Hyperlink)sender).NavigateUri.AbsoluteUri);
            }
            catch (SecurityException)
            {
            }
        }

        void link_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ((Hyperlink)sender).TextDecorations = null;
        }

        /// <summary>
        /// The link starts without decoration and is underlined only while hovered.
        /// </summary>
        void link_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ((Hyperlink)sender).TextDecorations = TextDecorations.Underline;
        }
        
        /// <summary>
        /// Creates a new instance of the <see cref="Chart"/>.
        /// </summary>
        public Chart()
        {
            // The default style key points the control at its theme style, which provides the
            // template parts.
            this.DefaultStyleKey = typeof(Chart);
            _graphs.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(_graphs_CollectionChanged);
            _eventBullets.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(_eventBullets_CollectionChanged);
        }

        /// <summary>
        /// Only removed bullets are handled here. Added bullets appear on the next measure, through
        /// AddChartEventBullets. A Reset carries no OldItems, so the chart-level bullets (those
        /// without a Graph) are then found on the canvas.
        /// </summary>
        void _eventBullets_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset && ChartCanvas != null)
            {
                RemoveEventBulletsFromCanvas(ChartCanvas.Children.OfType<EventBullet>().Where(f => f.Graph == null).ToList());
            }
            RemoveEventBulletsFromCanvas(e.OldItems);
        }

        /// <summary>Gets the parent <see cref="StockChart"/>.</summary>
        public StockChart StockChart { get; internal set; }

        /// <summary>
        /// Title of the Chart.
        /// </summary>
        [Category("Data")]
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>Identifies the <see cref="Title"/> dependency property.</summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(Chart),
            new PropertyMetadata(null, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));
        
        /// <summary>
        /// Height of the <see cref="Chart"/>. Accepted values are pixel values, automatic values and relative values. Relative values are specified by specifying a star and prefix them with a positive number, e.g. "*", "2*", "3*" etc. The star sign measures the available space in a stack panel that is left after all auto and fixed size values have been determined. The remaining space is divided proportionally according to the number before the star.
        /// </summary>
        [Category("Grid")]
        public GridLength GridHeight
        {
            get { return (GridLength)GetValue(GridHeightProperty); }
            set { SetValue(GridHeightProperty, value); }
        }

        /// <summary>Identifies the <see cref="GridHeight"/> dependency property.</summary>
        public static readonly DependencyProperty GridHeightProperty = DependencyProperty.Register("GridHeight", typeof(GridLength), typeof(Chart),
            new PropertyMetadata(new GridLength(1, GridUnitType.Star), new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets the margin between the plot area and the value axes, date axis and grids.
        /// </summary>
        [Category("Grid")]
        public Thickness PlotAreaMargin
        {
            get { return (Thickness)GetValue(PlotAreaMarginProperty); }
            set { SetValue(PlotAreaMarginProperty, value); }
        }

        /// <summary>Identifies the <see cref="PlotAreaMargin"/> dependency property.</summary>
        public static readonly DependencyProperty PlotAreaMarginProperty = DependencyProperty.Register("PlotAreaMargin", typeof(Thickness), typeof(Chart),
            new PropertyMetadata(new Thickness(0), new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets the size of the inner area of the plot (excluding axes and borders).
        /// </summary>
        [Category("Grid")]
        public Size PlotAreaInnerSize
        {
            get
            {
                // ChartCanvas must sit directly inside a Border in the template, or this cast
                // fails. The border thickness is subtracted on each side, so a 400×300 border with
                // a thickness of 1 gives 398×298.
                Border border = (Border)ChartCanvas.Parent;
                if (border.ActualWidth > 0 && border.ActualHeight > 0)
                {
                    return new Size(border.ActualWidth - border.BorderThickness.Left - border.BorderThickness.Right
                        , border.ActualHeight - border.BorderThickness.Top - border.BorderThickness.Bottom);
                }
                else
                {
                    // Before the first layout the border has no size, and a nominal 100×100 is
                    // returned so the axes and grids get non-zero lengths.
                    return new Size(100, 100);
                }
            }
        }

        /// <summary>
        /// Gets or sets the brush that is used for drawing the background of the plot area.
        /// </summary>
        [Category("Grid")]
        public Brush PlotAreaBackground
        {
            get { return (Brush)GetValue(PlotAreaBackgroundProperty); }
            set { SetValue(PlotAreaBackgroundProperty, value); }
        }

        /// <summary>Identifies the <see cref="PlotAreaBackground"/> dependency property.</summary>
        public static readonly DependencyProperty PlotAreaBackgroundProperty = DependencyProperty.Register("PlotAreaBackground", typeof(Brush), typeof(Chart),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets the brush that is used for drawing the border of the plot area.
        /// </summary>
        [Category("Grid")]
        public Brush PlotAreaBorderBrush
        {
            get { return (Brush)GetValue(PlotAreaBorderBrushProperty); }
            set { SetValue(PlotAreaBorderBrushProperty, value); }
        }

        /// <summary>Identifies the <see cref="PlotAreaBorderBrush"/> dependency property.</summary>
        public static readonly DependencyProperty PlotAreaBorderBrushProperty = DependencyProperty.Register("PlotAreaBorderBrush", typeof(Brush), typeof(Chart),
            new PropertyMetadata(null, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets the thickness of the plot area border.
        /// </summary>
        [Category("Grid")]
        public double PlotAreaBorderThickness
        {
            get { return (double)GetValue(PlotAreaBorderThicknessProperty); }
            set { SetValue(PlotAreaBorderThicknessProperty, value); }
        }

        /// <summary>Identifies the <see cref="PlotAreaBorderThickness"/> dependency property.</summary>
        public static readonly DependencyProperty PlotAreaBorderThicknessProperty = DependencyProperty.Register("PlotAreaBorderThickness", typeof(double), typeof(Chart),
            new PropertyMetadata(1.0, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// A <see cref="DateTimeAxis"/> that draws the X axis <see cref="Chart"/>.
        /// </summary>
        [Category("Grid")]
        public DateTimeAxis DateTimeAxis
        {
            get { return (DateTimeAxis)GetValue(DateTimeAxisProperty); }
            set { SetValue(DateTimeAxisProperty, value); }
        }

        /// <summary>Identifies the <see cref="DateTimeAxis"/> dependency property.</summary>
        public static readonly DependencyProperty DateTimeAxisProperty = DependencyProperty.Register("DateTimeAxis", typeof(DateTimeAxis), typeof(Chart),
            new PropertyMetadata(null));

        /// <summary>
        /// A <see cref="ValueAxis"/> that draws the left value axis of the <see cref="Chart"/>.
        /// </summary>
        [Category("Grid")]
        public ValueAxis LeftValueAxis
        {
            get { return (ValueAxis)GetValue(LeftValueAxisProperty); }
            set { SetValue(LeftValueAxisProperty, value); }
        }

        /// <summary>Identifies the <see cref="LeftValueAxis"/> dependency property.</summary>
        public static readonly DependencyProperty LeftValueAxisProperty = DependencyProperty.Register("LeftValueAxis", typeof(ValueAxis), typeof(Chart),
            new PropertyMetadata(null));

        /// <summary>
        /// A <see cref="ValueGrid"/> for the left value axis.
        /// </summary>
        [Category("Grid")]
        public ValueGrid LeftValueAxisGrid
        {
            get { return (ValueGrid)GetValue(LeftValueAxisGridProperty); }
            set { SetValue(LeftValueAxisGridProperty, value); }
        }

        /// <summary>Identifies the <see cref="LeftValueAxisGrid"/> dependency property.</summary>
        public static readonly DependencyProperty LeftValueAxisGridProperty = DependencyProperty.Register("LeftValueAxisGrid", typeof(ValueGrid), typeof(Chart),
            new PropertyMetadata(null));

        /// <summary>
        /// A <see cref="ValueAxis"/> that draws the right value axis of the <see cref="Chart"/>.
        /// </summary>
        [Category("Grid")]
        public ValueAxis RightValueAxis
        {
            get { return (ValueAxis)GetValue(RightValueAxisProperty); }
            set { SetValue(RightValueAxisProperty, value); }
        }

        /// <summary>Identifies the <see cref="RightValueAxis"/> dependency property.</summary>
        public static readonly DependencyProperty RightValueAxisProperty = DependencyProperty.Register("RightValueAxis", typeof(ValueAxis), typeof(Chart),
            new PropertyMetadata(null));

        /// <summary>
        /// A <see cref="ValueGrid"/> for the right value axis.
        /// </summary>
        [Category("Grid")]
        public ValueGrid RightValueAxisGrid
        {
            get { return (ValueGrid)GetValue(RightValueAxisGridProperty); }
            set { SetValue(RightValueAxisGridProperty, value); }
        }

        /// <summary>Identifies the <see cref="RightValueAxisGrid"/> dependency property.</summary>
        public static readonly DependencyProperty RightValueAxisGridProperty = DependencyProperty.Register("RightValueAxisGrid", typeof(ValueGrid), typeof(Chart),
            new PropertyMetadata(null));

        /// <summary>
        /// A <see cref="DateTimeAxisGrid"/> that draws a vertical data grid between the <see cref="Chart"/>'s horizontal and vertical axes. It uses the same <see cref="AlvaTro.Windows.Stock.Primitives.ValueAxis"/> that is added to the <see cref="AlvaTro.Windows.Stock.Chart.DateTimeAxis">Chart.DateTimeAxis</see> property.
        /// </summary>
        [Category("Grid")]
        public DateTimeAxisGrid DateTimeAxisGrid
        {
            get { return (DateTimeAxisGrid)GetValue(DateTimeAxisGridProperty); }
            set { SetValue(DateTimeAxisGridProperty, value); }
        }

        /// <summary>Identifies the <see cref="DateTimeAxisGrid"/> dependency property.</summary>
        public static readonly DependencyProperty DateTimeAxisGridProperty = DependencyProperty.Register("DateTimeAxisGrid", typeof(DateTimeAxisGrid), typeof(Chart),
            new PropertyMetadata(null));

        /// <summary>
        /// Gets the <see cref="DataSet"/> that is used as a main data source.
        /// </summary>
        public DataSet MainDataSet
        {
            get { return (DataSet)GetValue(MainDataSetProperty); }
        }

        /// <summary>Identifies the <see cref="MainDataSet"/> dependency property.</summary>
        public static readonly DependencyProperty MainDataSetProperty = DependencyProperty.Register("MainDataSet", typeof(DataSet), typeof(Chart),
            new PropertyMetadata(null, new PropertyChangedCallback(MainDataSetProperty_Changed)));

        private static void MainDataSetProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// A collection of <see cref="Graph"/>s.
        /// </summary>
        [Category("Data")]
        public ObservableCollection<Graph> Graphs
        {
            get { return _graphs; }
        }

        /// <summary>
        /// Graph collection changes are mirrored onto the canvas.
        /// </summary>
        void _graphs_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A Reset notification carries no OldItems, so graphs are found by scanning the canvas
            // instead.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                RemoveAllGraphs();
                return;
            }
            if (e.NewItems != null)
            {
                foreach (Graph g in e.NewItems)
                {
                    g.Chart = this;
                    // Each new graph follows the chart's hover date through a binding, which is
                    // cleared again when the graph is removed.
                    Binding binding = new Binding();
                    binding.Source = this;
                    binding.Path = new PropertyPath("CurrentDateTime");
                    g.SetBinding(Graph.CurrentDateTimeProperty, binding);
                    AddGraphToCanvas(g);
                }
            }
            if (e.OldItems != null)
            {
                foreach (Graph g in e.OldItems)
                {
                    BindingOperations.ClearAllBindings(g);
                    RemoveGraphFromCanvas(g);
                }
            }
        }

        /// <summary>
        /// Gets a list of all <see cref="Graph">Graphs</see> that plot compare .
        /// </summary>
        public List<Graph> CompareGraphs
        {
            get
            {
                return Graphs.Where(f => f.IsCompareGraph).ToList();
            }
        }

        /// <summary>
        /// Gets a list of all main <see cref="Graph">Graphs</see> outside of comparison mode.
        /// </summary>
        public List<Graph> MainGraphs
        {
            get
            {
                // StockChart must be set before this is read.
                return Graphs.Where(f => !f.IsCompareGraph && f.DataSet == StockChart.MainDataSet).ToList();
            }
        }

        /// <summary>
        /// A canvas that the chart uses to draw upon.
        /// </summary>
        public Canvas ChartCanvas
        {
            get { return _chartCanvas; }
        }

        /// <summary>
        /// A panel that is used for holding the chart canvas and the <see cref="Legend"/>.
        /// </summary>
        public Panel MainPanel
        {
            get { return _mainPanel; }
        }

        /// <summary>
        /// See <see cref="System.Windows.FrameworkElement.OnApplyTemplate"/>.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The template parts are located first, since the legend and chart setup read
            // _mainPanel and ChartCanvas.
            base.OnApplyTemplate();
            SetCanvas();
            AddLegend();
            SetupParts();
        }

        private void SetCanvas()
        {
            // The template must supply both named parts.
            _mainPanel = (Panel)TreeHelper.TemplateFindName("PART_MainPanel", this);
            _chartCanvas = (Canvas)TreeHelper.TemplateFindName("PART_ChartCanvas", this);

            
            _chartCanvas.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(_chartCanvas_MouseDown);
            _chartCanvas.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(_chartCanvas_MouseUp);
            _chartCanvas.MouseMove += new System.Windows.Input.MouseEventHandler(_chartCanvas_MouseMove);
            _chartCanvas.MouseLeave += new System.Windows.Input.MouseEventHandler(_chartCanvas_MouseLeave);

            ((Border)_chartCanvas.Parent).SizeChanged += new SizeChangedEventHandler(Chart_SizeChanged);
            if (_showUnregisteredLabel)
            {
                AddUnregisterredLabel();
            }
        }

        private void Chart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.InvalidateMeasure();
        }

        private void SetMouseCursor(Point position)
        {
            if (StockChart != null && StockChart.MainDataSet != null)
            {
                // This reads the set for GroupingInterval, while dragging reads the set for
                // StockChart.CurrentGroupingInterval. The two match only while data grouping is
                // enabled.
                AggregateDataSet set = StockChart.MainDataSet.AggregateData[GroupingInterval];
                // The cursor shows which way there is more data: both ways when the data extends
                // past both visible dates, east-only or west-only when it extends past one, and a
                // plain arrow when everything is in view.
                if (set.StartDate < StartDate && set.EndDate > EndDate)
                {
                    _chartCanvas.Cursor = System.Windows.Input.Cursors.ScrollWE;
                }
                else if (set.StartDate < StartDate)
                {
                    _chartCanvas.Cursor = System.Windows.Input.Cursors.ScrollE;
                }
                else if (set.EndDate > EndDate)
                {
                    _chartCanvas.Cursor = System.Windows.Input.Cursors.ScrollW;
                }
                else
                {
                    _chartCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }

        private void _chartCanvas_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A drag is not started when there is no main data set or it has no items.
            if (StockChart.MainDataSet == null || StockChart.MainDataSet.ItemsSource == null)
            {
                return;
            }
            if (StockChart.MainDataSet.ItemsSource.Cast<object>().Count() == 0)
            {
                return;
            }
            _prevPosition = e.GetPosition(ChartCanvas).X;
            SetMouseCursor(e.GetPosition(ChartCanvas));
            // Drag mode depends on capture actually succeeding. When capture fails, moves keep
            // tracking the hover date instead of scrolling.
            _chartCanvasIsMouseCaptured = _chartCanvas.CaptureMouse();
            StockChart.IsDraggingInProgress = true;
        }

        private void _chartCanvas_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _chartCanvas.ReleaseMouseCapture();
            _chartCanvasIsMouseCaptured = false;
            _chartCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
            StockChart.IsDraggingInProgress = false;
        }

        private void _chartCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            double x = e.GetPosition(ChartCanvas).X;
            if (_chartCanvasIsMouseCaptured)
            {
                // The offset between the press point and the current pointer is read as a date on
                // the axis and becomes the new start date. Dragging left makes the offset positive
                // and moves the view toward later dates; dragging right moves it toward earlier
                // ones.
                DateTime newStartDate = DateTimeAxis.GetValueByCoordinate(_prevPosition - x);
                if (newStartDate != StartDate)
                {
                    AggregateDataSet set = StockChart.MainDataSet.AggregateData[StockChart.CurrentGroupingInterval];
                    // The new start date must match an item date in the current grouping exactly.
                    // First throws when no item has that date.
                    int itemIndex = set.Items.IndexOf(set.Items.First(f => f.Date == newStartDate));
                    int numItemsToAdd = StockChart.VisibleItemCount;
                    // The flag stays raised across both assignments, so the moment when only
                    // StartDate has moved is marked as part of a single date change.
                    StockChart.IsDateChangeInProgress = true;
                    // Keeps the window at VisibleItemCount items when it would run past the last
                    // item. For example, with 100 items, 30 visible and a target index of 80, the
                    // check sees 80 + 30 = 110 ≥ 100 and pins the index to 70, so the window shows
                    // items 70 to 99.
                    if (itemIndex + numItemsToAdd >= set.Items.Count)
                    {
                        itemIndex = set.Items.Count - numItemsToAdd;
                        newStartDate = set.Items[itemIndex].Date;
                    }
                    StartDate = newStartDate;
                    EndDate = set.Items[itemIndex + numItemsToAdd - 1].Date;
                    StockChart.IsDateChangeInProgress = false;
                    // The anchor moves only once the start date has actually changed. Small
                    // movements that stay within one step therefore add up until they cross a
                    // step, instead of being lost on every mouse event.
                    _prevPosition = x;
                }

                // Hover tracking is cleared while dragging, so elements bound to CurrentDateTime
                // do not follow the pointer during a scroll.
                CurrentDateTime = null;
                SetMouseCursor(e.GetPosition(ChartCanvas));
            }
            else
            {
                // When not dragging, the hover date snaps to the grouped date under the pointer.
                CurrentDateTime = DateTimeAxis.GetGroupedValueByCoordinate(x);
            }
        }

        private void _chartCanvas_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CurrentDateTime = null;
        }

        /// <summary>
        /// See <see cref="System.Windows.UIElement.OnMouseWheel"/>.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Wheel handling is left to the parent StockChart.
            StockChart.MouseWheelOperations(e);
        }

        /// <summary>
        /// Returns true if both <see cref="StartDate"/> and <see cref="EndDate"/> are set.
        /// </summary>
        public bool DatesAreSet
        {
            get
            {
                // The default values DateTime.MinValue and DateTime.MaxValue count as unset, so
                // both dates must be assigned before the chart is built.
                return StartDate > DateTime.MinValue && EndDate < DateTime.MaxValue;
            }
        }

        /// <summary>
        /// See <see cref="System.Windows.FrameworkElement.MeasureOverride"/>.
        /// </summary>
        /// <param name="constraint"></param>
        /// <returns></returns>
        protected override Size MeasureOverride(Size constraint)
        {

            // SetupParts clears the invalid flag only once the canvas exists and both dates are
            // set. Until then, measure does no chart work beyond the base call.
            if (_chartSetupInvalid)
            {
                SetupParts();
            }

            if (!_chartSetupInvalid)
            {
                // Comparison graphs are rebuilt before AdjustParts, so newly created compare
                // graphs get sized and their bullets placed in the same pass.
                if (_comparisonGraphsInvalid)
                {
                    ProcessComparisonGraphs();
                }
                AdjustParts();
                Refresh();
            }
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// See <see cref="System.Windows.FrameworkElement.ArrangeOverride"/>.
        /// </summary>
        /// <param name="arrangeBounds"></param>
        /// <returns></returns>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // A counter is used instead of a flag, so nested arrange passes balance out. While it
            // is non-zero, RecalculateValueAxes does not invalidate the axes' measure from inside
            // arrange.
            _isArranging++;
            Size result = base.ArrangeOverride(arrangeBounds);
            _isArranging--;
            return result;
        }

        private void SetupParts()
        {
            SetAxes();
            SetGrid();
            SetupChart();
        }

        private void SetupChart()
        {
            if (ChartCanvas != null && DatesAreSet)
            {
                _chartSetupInvalid = false;
                // Clearing the canvas also removes the label, so it is added again before the plot
                // area is rebuilt.
                ChartCanvas.Children.Clear();
                if (_showUnregisteredLabel)
                {
                    AddUnregisterredLabel();
                }
                SetUpPlotArea();
            }
        }

        private void SetUpPlotArea()
        {

            _plotArea = new PlotArea();
            _plotArea.Chart = this;
            _plotArea.Background = PlotAreaBackground;
            _plotArea.Stroke = PlotAreaBorderBrush;
            _plotArea.StrokeThickness = PlotAreaBorderThickness;
            // Z-order of the canvas layers from bottom to top: plot area at Int32.MinValue, grids
            // at Int32.MinValue + 90, bands at small negatives, graphs at 1000 - i, point bullets
            // at 1100, axes at 25000, and the label at Int16.MaxValue - 1 (32766).
            _plotArea.SetValue(Canvas.TopProperty, 0.0);
            _plotArea.SetValue(Canvas.LeftProperty, 0.0);
            _plotArea.SetValue(Panel.ZIndexProperty, Int32.MinValue);
            ChartCanvas.Children.Add(_plotArea);

            if (LeftValueAxisGrid != null)
            {
                LeftValueAxisGrid.SetValue(Canvas.LeftProperty, 0.0);
                LeftValueAxisGrid.SetValue(Canvas.TopProperty, 0.0);
                LeftValueAxisGrid.SetValue(Panel.ZIndexProperty, Int32.MinValue + 90);
                LeftValueAxisGrid.Width = PlotAreaInnerSize.Width;
                LeftValueAxisGrid.Height = PlotAreaInnerSize.Height;
                ChartCanvas.Children.Add(LeftValueAxisGrid);
            }
            if (RightValueAxisGrid != null)
            {
                RightValueAxisGrid.SetValue(Canvas.LeftProperty, 0.0);
                RightValueAxisGrid.SetValue(Canvas.TopProperty, 0.0);
                RightValueAxisGrid.SetValue(Panel.ZIndexProperty, Int32.MinValue + 90);
                RightValueAxisGrid.Width = PlotAreaInnerSize.Width;
                RightValueAxisGrid.Height = PlotAreaInnerSize.Height;
                ChartCanvas.Children.Add(RightValueAxisGrid);
            }
            if (DateTimeAxisGrid != null)
            {
                DateTimeAxisGrid.SetValue(Canvas.LeftProperty, 0.0);
                DateTimeAxisGrid.SetValue(Canvas.TopProperty, 0.0);
                DateTimeAxisGrid.SetValue(Panel.ZIndexProperty, Int32.MinValue + 90);
                DateTimeAxisGrid.Width = PlotAreaInnerSize.Width;
                DateTimeAxisGrid.Height = PlotAreaInnerSize.Height;
                ChartCanvas.Children.Add(DateTimeAxisGrid);
            }


            if (LeftValueAxis != null)
            {
                LeftValueAxis.SetValue(Canvas.LeftProperty, 0.0);
                LeftValueAxis.SetValue(Canvas.TopProperty, 0.0);
                LeftValueAxis.SetValue(Panel.ZIndexProperty, 25000);
                ChartCanvas.Children.Add(LeftValueAxis);
            }
            if (RightValueAxis != null)
            {
                // The right axis is placed just past the plot's right edge, and the date axis just
                // below its bottom edge (see the Top offset set further down).
                RightValueAxis.SetValue(Canvas.LeftProperty, PlotAreaInnerSize.Width);
                RightValueAxis.SetValue(Canvas.TopProperty, 0.0);
                RightValueAxis.SetValue(Panel.ZIndexProperty, 25000);
                ChartCanvas.Children.Add(RightValueAxis);
            }
            if (DateTimeAxis != null)
            {
                DateTimeAxis.SetValue(Canvas.LeftProperty, 0.0);
                DateTimeAxis.SetValue(Canvas.TopProperty, PlotAreaInnerSize.Height);
                DateTimeAxis.SetValue(Panel.ZIndexProperty, 25000);
                ChartCanvas.Children.Add(DateTimeAxis);
            }
            for (int i = 0; i < Graphs.Count; i++)
            {
                // Earlier graphs in the collection get higher Z indices, so the first graph draws
                // on top of later ones.
                Graphs[i].SetValue(Panel.ZIndexProperty, 1000 - i);
                AddGraphToCanvas(Graphs[i]);
            }
        }

        private void AddGraphToCanvas(Graph graph)
        {
            if (ChartCanvas != null && !ChartCanvas.Children.Contains(graph))
            {
                graph.SetValue(Canvas.LeftProperty, 0.0);
                graph.SetValue(Canvas.TopProperty, 0.0);

                // Disabled graphs are never put on the canvas, and their bullets are not placed
                // either.
                if (graph.IsEnabled)
                {
                    ChartCanvas.Children.Add(graph);

                    if (graph.ShowDataSetEvents)
                    {
                        AddGraphEventBullets(graph);
                    }
                }

            }
            // The graph is redrawn even when it was already present or is disabled.
            graph.InvalidateVisual();
        }

        private void RemoveGraphFromCanvas(Graph graph)
        {
            if (ChartCanvas != null && ChartCanvas.Children.Contains(graph))
            {
                graph.ClearValue(Graph.CurrentDateTimeProperty);
                ChartCanvas.Children.Remove(graph);
            }
        }

        private void RemoveAllGraphs()
        {
            if (ChartCanvas != null)
            {
                // Iterating backward keeps RemoveAt from shifting children that have not been
                // visited yet.
                for (int i = ChartCanvas.Children.Count - 1; i >= 0; i--)
                {
                    if (ChartCanvas.Children[i] is Graph)
                    {
                        (ChartCanvas.Children[i] as Graph).ClearValue(Graph.CurrentDateTimeProperty);
                        ChartCanvas.Children.RemoveAt(i);
                    }
                }
            }
        }

        private void AddEventBulletsToCanvas(List<EventBullet> bullets)
        {

            DateTime prevDate = DateTime.MinValue;
            double stackBottom = 0;
            EventBullet prevBullet = null;
            foreach (EventBullet bullet in bullets)
            {
                double value = double.NaN;
                double toValue = double.NaN;
                var dataItem = bullet.DataItem;
                // A bullet without a date is placed at StartDate for value lookup, and its X is
                // later forced to the left edge.
                DateTime dateTime = dataItem.Date.HasValue ? dataItem.Date.Value.GetGroupingDateTime(GroupingInterval) : StartDate.GetGroupingDateTime(GroupingInterval);
                DateTime? toDateTime = null;
                if (dataItem.ToDate.HasValue)
                {
                    toDateTime = dataItem.ToDate.Value.GetGroupingDateTime(GroupingInterval);
                }
                // The value source is chosen in order: PercentValue when values are recalculated,
                // Value otherwise, and then the graph's own value at that date. When recalculation
                // is on but PercentValue is NaN, Value is skipped and the graph value is used.
                if (RecalculateValues && !double.IsNaN(dataItem.PercentValue))
                {
                    value = dataItem.PercentValue;
                    if (!double.IsNaN(dataItem.ToPercentValue))
                    {
                        toValue = dataItem.ToPercentValue;
                    }
                }
                else if (!RecalculateValues && !double.IsNaN(dataItem.Value))
                {
                    value = dataItem.Value;
                    if (!double.IsNaN(dataItem.ToValue))
                    {
                        toValue = dataItem.ToValue;
                    }
                }
                else if (bullet.Graph != null)
                {
                    value = bullet.Graph.AdjustValue(bullet.Graph.GetValueAtDate(dateTime));
                }

                if (!double.IsNaN(value) || bullet.CalculatedOnAxis)
                {
                    Graph graph = bullet.Graph != null ? bullet.Graph : Graphs.Count > 0 ? Graphs[0] : null;
                    if (graph != null)
                    {
                        Point p = GetValueCoordinates(graph, dateTime, value);
                        double minValue;
                        double maxValue;
                        if (graph.ValueAxis == GraphValueAxis.Left)
                        {
                            minValue = LeftValueAxis.CalculatedMinimum;
                            maxValue = LeftValueAxis.CalculatedMaximum;
                        }
                        else
                        {
                            minValue = RightValueAxis.CalculatedMinimum;
                            maxValue = RightValueAxis.CalculatedMaximum;
                        }

                        
                        Point toPoint = new Point(p.X, p.Y);
                        if (toDateTime.HasValue)
                        {
                            toPoint.X = DateTimeAxis.GetCoordinateByValue(toDateTime.Value);
                        }
                        if (!double.IsNaN(toValue))
                        {
                            if (graph.ValueAxis == GraphValueAxis.Left)
                            {
                                toPoint.Y = LeftValueAxis.GetCoordinateByValue(toValue);
                            }
                            else
                            {
                                toPoint.Y = RightValueAxis.GetCoordinateByValue(toValue);
                            }
                        }

                        // Axis bullets ignore the computed Y and sit on the bottom edge of the
                        // plot area.
                        if (bullet.CalculatedOnAxis)
                        {
                            p.Y = PlotAreaInnerSize.Height;
                        }
                        if (dataItem.Date == null)
                        {
                            p.X = 0;
                        }
                        if (!double.IsNaN(p.X) && !double.IsNaN(p.Y))
                        {

                            // Bullets that share a grouped date with the bullet before them are
                            // stacked upward. Each one sits the previous bullet's size higher:
                            // with a base Y of 200 and a size of 15, the second lands at 185 and
                            // the third at 170. This relies on the list being sorted by date.
                            // Lines, bands and graph highlights never start a stack.
                            if (prevDate == dateTime && prevBullet.CalculatedBulletType != EventBulletType.HorizontalLine && prevBullet.CalculatedBulletType != EventBulletType.HorizontalBand && prevBullet.CalculatedBulletType != EventBulletType.VerticalLine && prevBullet.CalculatedBulletType != EventBulletType.VerticalBand && prevBullet.CalculatedBulletType != EventBulletType.GraphHighlight)
                            {
                                stackBottom -= prevBullet.CalculatedSize;
                                bullet.Stacked = true;
                                prevBullet.Stacked = true;
                            }
                            else
                            {
                                stackBottom = p.Y;
                                bullet.Stacked = false;
                            }

                            if (bullet.IsInView(StartDate, EndDate, minValue, maxValue))
                            {

                                bullet.SetValue(Canvas.LeftProperty, p.X);
                                bullet.SetValue(Canvas.TopProperty, stackBottom);

                                if (bullet.CalculatedBulletType == EventBulletType.HorizontalBand || bullet.CalculatedBulletType == EventBulletType.VerticalBand)
                                {
                                    // Bands get small negative Z indices, so they draw above the
                                    // grids but below every graph (1000 - i) and every point
                                    // bullet (1100). Each band type gets its own layer.
                                    bullet.SetValue(Panel.ZIndexProperty, -(int)bullet.CalculatedBulletType);
                                }
                                else
                                {
                                    bullet.SetValue(Panel.ZIndexProperty, 1100);
                                }

                                if (bullet.CalculatedBulletType == EventBulletType.HorizontalBand && !double.IsNaN(toPoint.Y))
                                {
                                    // The band width is a difference in canvas Y, measured from
                                    // the bullet's top. Canvas Y grows downward.
                                    bullet.BandWidth = toPoint.Y - stackBottom;
                                }
                                if (bullet.CalculatedBulletType == EventBulletType.VerticalBand || bullet.CalculatedBulletType == EventBulletType.GraphHighlight)
                                {

                                    if (!double.IsNaN(toPoint.X))
                                    {
                                        // The horizontal extent runs from the bullet's date to
                                        // ToDate, converted through the date axis.
                                        bullet.BandWidth = toPoint.X - p.X;
                                    }
                                }

                                
                                bullet.InvalidateMeasure();
                                // A bullet can already be on the canvas from an earlier pass.
                                // Adding an element that already has a visual parent throws, so it
                                // is only added when absent.
                                if (!ChartCanvas.Children.Contains(bullet))
                                {
                                    ChartCanvas.Children.Add(bullet);
                                }
                            }
                            else
                            {
                                if (ChartCanvas.Children.Contains(bullet))
                                {
                                    ChartCanvas.Children.Remove(bullet);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (ChartCanvas.Children.Contains(bullet))
                    {
                        ChartCanvas.Children.Remove(bullet);
                    }
                }
                
                // The previous date and bullet advance even for bullets that were not placed, so
                // stacking compares against the list order, not against what is on the canvas.
                prevDate = dateTime;
                prevBullet = bullet;
            }
        }

        private void AddChartEventBullets()
        {
            // Comparing enum values means bullets show only while the current grouping interval is
            // no coarser than the threshold.
            if (EventBulletThresholdPeriod >= GroupingInterval)
            {
                List<EventBullet> bullets = new List<EventBullet>();
                // Infinite bounds let every value pass the view test when the chart has no graphs.
                double graphValueAxisMinimum = double.NegativeInfinity;
                double graphValueAxisMaximum = double.PositiveInfinity;
                if (Graphs.Count > 0)
                {
                    // Chart-level bullets are tested against the value axis of the first graph.
                    graphValueAxisMinimum = Graphs[0].ValueAxis == GraphValueAxis.Left ? LeftValueAxis.CalculatedMinimum : RightValueAxis.CalculatedMinimum;
                    graphValueAxisMaximum = Graphs[0].ValueAxis == GraphValueAxis.Left ? LeftValueAxis.CalculatedMaximum : RightValueAxis.CalculatedMaximum;
                }
                foreach (EventBullet bullet in EventBullets)
                {
                    if (bullet.DataItem != null && bullet.IsInView(StartDate, EndDate, graphValueAxisMinimum, graphValueAxisMaximum))
                    {
                        bullet.Chart = this;
                        // A null Graph marks a chart-level bullet. Placement then falls back to
                        // Graphs[0] when the bullet has no value of its own.
                        bullet.Graph = null;
                        bullet.Cursor = Cursors.Arrow;
                        bullets.Add(bullet);
                    }
                }
                // OrderBy is stable, so bullets with equal dates keep their collection order
                // within a stack.
                bullets = bullets.OrderBy(f => f.DataItem.Date).ToList();
                // Axis bullets and graph-anchored bullets are placed in separate passes, so each
                // group only stacks within itself.
                AddEventBulletsToCanvas(bullets.Where(f => f.CalculatedOnAxis).ToList());
                AddEventBulletsToCanvas(bullets.Where(f => !f.CalculatedOnAxis).ToList());
            }
        }

        private void AddGraphEventBullets(Graph graph)
        {

            if (EventBulletThresholdPeriod >= GroupingInterval)
            {
                List<EventBullet> bullets = new List<EventBullet>();
                double graphValueAxisMinimum = graph.ValueAxis == GraphValueAxis.Left ? LeftValueAxis.CalculatedMinimum : RightValueAxis.CalculatedMinimum;
                double graphValueAxisMaximum = graph.ValueAxis == GraphValueAxis.Left ? LeftValueAxis.CalculatedMaximum : RightValueAxis.CalculatedMaximum;
                foreach (EventBullet bullet in graph.DataSetEventBullets)
                {
                    if (bullet.DataItem != null && bullet.IsInView(StartDate, EndDate, graphValueAxisMinimum, graphValueAxisMaximum))
                    {
                        bullet.Chart = this;
                        bullet.Graph = graph;
                        bullet.Cursor = Cursors.Arrow;
                        bullets.Add(bullet);
                    }
                }

                foreach (EventBullet bullet in graph.EventBullets)
                {
                    if (bullet.DataItem != null && bullet.IsInView(StartDate, EndDate, graphValueAxisMinimum, graphValueAxisMaximum))
                    {
                        bullet.Chart = this;
                        bullet.Graph = graph;
                        bullet.Cursor = Cursors.Arrow;
                        bullets.Add(bullet);
                    }
                }
                // Data-set bullets and the graph's own bullets are merged before sorting, so
                // bullets from both lists on the same date stack together. Stable ordering puts
                // data-set bullets first within a date.
                bullets = bullets.OrderBy(f => f.DataItem.Date).ToList();
                AddEventBulletsToCanvas(bullets.Where(f => f.CalculatedOnAxis).ToList());
                AddEventBulletsToCanvas(bullets.Where(f => !f.CalculatedOnAxis).ToList());
            }
        }


        private void RemoveEventsFromCanvas()
        {
            // The list is copied before the loop because removing from Children while enumerating
            // it would fail.
            List<EventBullet> bullets = ChartCanvas.Children.OfType<EventBullet>().ToList();
            foreach (EventBullet bullet in bullets)
            {
                Graph graph = bullet.Graph != null ? bullet.Graph : Graphs.Count > 0 ? Graphs[0] : null;
                double minValue = double.NegativeInfinity;
                double maxValue = double.PositiveInfinity;
                if (graph != null)
                {
                    minValue = graph.ValueAxis == GraphValueAxis.Left ? LeftValueAxis.CalculatedMinimum : RightValueAxis.CalculatedMinimum;
                    maxValue = graph.ValueAxis == GraphValueAxis.Left ? LeftValueAxis.CalculatedMaximum : RightValueAxis.CalculatedMaximum;
                }
                // A bullet is removed when it leaves the view, when its graph is collapsed or no
                // longer on the canvas, or when the grouping interval passes the threshold.
                if (!bullet.IsInView(StartDate, EndDate, minValue, maxValue) || (bullet.Graph != null && (bullet.Graph.Visibility == System.Windows.Visibility.Collapsed || !ChartCanvas.Children.Contains(bullet.Graph))) || EventBulletThresholdPeriod < GroupingInterval)
                {
                    ChartCanvas.Children.Remove(bullet);
                }
            }
        }

        /// <summary>
        /// Return true if a given date is inside <see cref="StartDate"/> and <see cref="EndDate"/>.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool IsDateVisible(DateTime date)
        {
            // Both ends are inclusive.
            return date >= StartDate && date <= EndDate;
        }

        internal void RecalculateValueAxes()
        {
            if (LeftValueAxis != null)
            {
                LeftValueAxis.Graphs = Graphs.Where(g => g.ValueAxis == GraphValueAxis.Left).ToList();
                // Without a grid of its own, the axis uses a default grid's CountHint.
                LeftValueAxis.SetMinMax(StartDate, EndDate, LeftValueAxisGrid == null ? new ValueGrid().CountHint : LeftValueAxisGrid.CountHint);

                // Invalidating measure during an arrange pass would queue another layout pass from
                // inside layout. It is skipped while arranging; the axis sizes set below still
                // apply.
                if (_isArranging == 0)
                {
                    LeftValueAxis.InvalidateMeasure();
                    if (LeftValueAxisGrid != null)
                    {
                        LeftValueAxisGrid.InvalidateMeasure();
                    }
                }
                LeftValueAxis.Height = PlotAreaInnerSize.Height;
                LeftValueAxis.Length = PlotAreaInnerSize.Height;
            }
            if (RightValueAxis != null)
            {
                RightValueAxis.Graphs = Graphs.Where(g => g.ValueAxis == GraphValueAxis.Right).ToList();
                RightValueAxis.SetMinMax(StartDate, EndDate, RightValueAxisGrid == null ? new ValueGrid().CountHint : RightValueAxisGrid.CountHint);
                if (_isArranging == 0)
                {
                    RightValueAxis.InvalidateMeasure();
                    if (RightValueAxisGrid != null)
                    {
                        RightValueAxisGrid.InvalidateMeasure();
                    }
                }
                RightValueAxis.Height = PlotAreaInnerSize.Height;
                RightValueAxis.Length = PlotAreaInnerSize.Height;
                // The right axis is moved again because the plot width may have changed since
                // setup.
                RightValueAxis.SetValue(Canvas.LeftProperty, PlotAreaInnerSize.Width);
            }
        }

        private void AdjustParts()
        {
            _plotArea.Background = PlotAreaBackground;
            _plotArea.Stroke = PlotAreaBorderBrush;
            _plotArea.StrokeThickness = PlotAreaBorderThickness;
            _plotArea.Width = PlotAreaInnerSize.Width;
            _plotArea.Height = PlotAreaInnerSize.Height;
            for (int i = Graphs.Count - 1; i >= 0; i--)
            {
                Graphs[i].Width = PlotAreaInnerSize.Width;
                Graphs[i].Height = PlotAreaInnerSize.Height;
                Graphs[i].InvalidateEverything();
            }
            if (DateTimeAxisGrid != null)
            {
                DateTimeAxisGrid.Width = PlotAreaInnerSize.Width;
                DateTimeAxisGrid.Height = PlotAreaInnerSize.Height;
            }
            if (LeftValueAxisGrid != null)
            {
                LeftValueAxisGrid.Width = PlotAreaInnerSize.Width;
                LeftValueAxisGrid.Height = PlotAreaInnerSize.Height;
            }
            if (RightValueAxisGrid != null)
            {
                RightValueAxisGrid.Width = PlotAreaInnerSize.Width;
                RightValueAxisGrid.Height = PlotAreaInnerSize.Height;
            }
            // The value axes are recalculated before bullets are placed, because bullet placement
            // reads the axes' calculated minimum and maximum and their coordinate mapping.
            RecalculateValueAxes();
            if (DateTimeAxis != null)
            {
                DateTimeAxis.Width = PlotAreaInnerSize.Width;
                DateTimeAxis.Length = PlotAreaInnerSize.Width;
                DateTimeAxis.SetValue(Canvas.TopProperty, PlotAreaInnerSize.Height);
            }
            // Bullets that are out of view, or whose graph is gone, are removed before bullets are
            // placed again for the current range.
            RemoveEventsFromCanvas();
            AddChartEventBullets();
            // Graph bullets are placed after the chart-level bullets, once per graph.
            // Disabled graphs and graphs with ShowDataSetEvents off get no bullets, as in
            // AddGraphToCanvas.
            for (int i = Graphs.Count- 1; i >= 0; i--)
            {
                if (Graphs[i].IsEnabled && Graphs[i].ShowDataSetEvents)
                {
                    AddGraphEventBullets(Graphs[i]);
                }
            }


            
        }

        /// <summary>
        /// Sets up the axes.
        /// </summary>
        protected void SetAxes()
        {
            // Both value axes are always created, even with no graphs on that side, so later code
            // can read their bounds without null checks. An axis with no graphs is collapsed
            // instead.
            IEnumerable<Graph> graphs = Graphs.Where(g => g.ValueAxis == GraphValueAxis.Left);
            if (LeftValueAxis == null)
            {
                LeftValueAxis = new ValueAxis();
            }
            LeftValueAxis.Orientation = Orientation.Vertical;
            LeftValueAxis.Location = AxisLocation.Left;
            LeftValueAxis.Chart = this;
            if (graphs != null && graphs.Count() > 0)
            {
                LeftValueAxis.Graphs = graphs.ToList();
                LeftValueAxis.SetMinMax(StartDate, EndDate, LeftValueAxisGrid == null ? new ValueGrid().CountHint : LeftValueAxisGrid.CountHint);
                LeftValueAxis.Visibility = System.Windows.Visibility.Visible;
                LeftValueAxis.InvalidateMeasure();
            }
            else
            {
                if (LeftValueAxis != null)
                {
                    LeftValueAxis.Visibility = System.Windows.Visibility.Collapsed;
                }
            }

            graphs = Graphs.Where(g => g.ValueAxis == GraphValueAxis.Right);
            if (RightValueAxis == null)
            {

                RightValueAxis = new ValueAxis();
            }
            RightValueAxis.Orientation = Orientation.Vertical;
            RightValueAxis.Location = AxisLocation.Right;
            RightValueAxis.Chart = this;
            if (graphs != null && graphs.Count() > 0)
            {
                RightValueAxis.Graphs = graphs.ToList();
                RightValueAxis.SetMinMax(StartDate, EndDate, RightValueAxisGrid == null ? new ValueGrid().CountHint : RightValueAxisGrid.CountHint);
                RightValueAxis.Visibility = System.Windows.Visibility.Visible;
                RightValueAxis.InvalidateMeasure();
            }
            else
            {
                if (RightValueAxis != null)
                {
                    RightValueAxis.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            if (DateTimeAxis == null)
            {

                DateTimeAxis = new DateTimeAxis();
            }
            DateTimeAxis.Orientation = Orientation.Horizontal;
            DateTimeAxis.Location = AxisLocation.Bottom;
            DateTimeAxis.Chart = this;
            // The date axis follows the chart's visible range through bindings, not through copied
            // values.
            Binding startDateBinding = new Binding();
            startDateBinding.Source = this;
            startDateBinding.Path = new PropertyPath("StartDate");
            DateTimeAxis.SetBinding(DateTimeAxis.StartDateProperty, startDateBinding);
            Binding endDateBinding = new Binding();
            endDateBinding.Source = this;
            endDateBinding.Path = new PropertyPath("EndDate");
            DateTimeAxis.SetBinding(DateTimeAxis.EndDateProperty, endDateBinding);
            DateTimeAxis.InvalidateMeasure();

            if (ChartCanvas != null)
            {
                if (LeftValueAxis != null)
                {
                    LeftValueAxis.Length = PlotAreaInnerSize.Height;
                }
                if (RightValueAxis != null)
                {
                    RightValueAxis.Length = PlotAreaInnerSize.Height;
                }
                if (DateTimeAxis != null)
                {
                    DateTimeAxis.Length = PlotAreaInnerSize.Width;
                }
            }
        }


        /// <summary>
        /// Sets up the grid - if this is overriden without <c>base.SetGrid()</c> being called, the grid won't render.
        /// </summary>
        protected virtual void SetGrid()
        {
            if (DateTimeAxisGrid == null)
            {

                DateTimeAxisGrid = new DateTimeAxisGrid();
            }
            // This must run after SetAxes, since it links each grid to the axis SetAxes created.
            DateTimeAxisGrid.Axis = DateTimeAxis;

            if (LeftValueAxis != null)
            {
                if (LeftValueAxisGrid == null)
                {

                    LeftValueAxisGrid = new ValueGrid();
                }
                LeftValueAxisGrid.Axis = LeftValueAxis;
            }
            if (RightValueAxis != null)
            {
                if (RightValueAxisGrid == null)
                {
                    RightValueAxisGrid = new ValueGrid();
                }
                RightValueAxisGrid.Axis = RightValueAxis;
            }
        }


        /// <summary>
        /// Gets X coordinate for the start of the <see cref="Graph"/>. This is essentially a 0 value for the graph.
        /// </summary>
        /// <param name="graph"></param>
        /// <returns></returns>
        public Point GetGraphStartPoint(Graph graph)
        {
            Point start = new Point(0, 0);
            double dy;
            if (graph.ValueAxis == GraphValueAxis.Left)
            {
                dy = LeftValueAxis.StartPointCoordinate;
            }
            else
            {
                dy = RightValueAxis.StartPointCoordinate;
            }

            start.Y = dy;
            start.X = 0;

            return start;
        }

        /// <summary>
        /// Gets the X coordinate for the end of the <see cref="Graph"/>. This is usually Width of the graph area.
        /// </summary>
        /// <param name="graph"></param>
        /// <returns></returns>
        public Point GetGraphEndPoint(Graph graph)
        {
            Point end = GetGraphStartPoint(graph);
            end.X = DateTimeAxis.Length;
            return end;
        }

        /// <summary>
        /// Calculates the (X, Y) coordinates for a given <see cref="Graph"/>, <see cref="System.DateTime"/> and a value at this point. This is used for drawing all the graphs, various indicators (event bullets, as an example) and balloons.
        /// </summary>
        /// <param name="graph">Chart you want to find the coordinates for.</param>
        /// <param name="date">Date you want to find the coordinates for.</param>
        /// <param name="value">Value you want to find the coordinates for.</param>
        /// <returns></returns>
        public Point GetValueCoordinates(Graph graph, DateTime date, double value)
        {
            return GetValueCoordinates(graph, date, null, value);
        }

        /// <summary>
        /// Calculates the (X, Y) coordinates for a given <see cref="Graph"/>, <see cref="System.DateTime"/> and a value at this point. This is used for drawing all the graphs, various indicators (event bullets, as an example) and balloons.
        /// </summary>
        /// <param name="graph">Chart you want to find the coordinates for.</param>
        /// <param name="date">Date you want to find the coordinates for.</param>
        /// <param name="index">Index of the respective <see cref="Data.AggregateData"/> item.</param>
        /// <param name="value">Value you want to find the coordinates for.</param>
        /// <returns>A point of X, Y coordinates.</returns>
        public Point GetValueCoordinates(Graph graph, DateTime date, int? index, double value)
        {
            Point point = new Point();
            if (DateTimeAxis != null)
            {
                // The result stays at (0, 0) when the date axis or both value axes are missing.
                if (LeftValueAxis != null || RightValueAxis != null)
                {

                    point.X = DateTimeAxis.GetCoordinateByValue(date, index);
                    ValueAxis axis = graph.ValueAxis == GraphValueAxis.Left ? LeftValueAxis : RightValueAxis;
                    // On a stacked axis the value is shifted by the graphs stacked beneath it. On
                    // a 100% stacked axis it is converted to its share of the total at that date.
                    double adjustedValue = value;
                    if (axis.AxisType == ValueAxisType.Stacked)
                    {
                        adjustedValue = axis.AdjustValue(graph, date, value);
                    }
                    else if (axis.AxisType == ValueAxisType.Stacked100Percent)
                    {
                        adjustedValue = axis.GetStacked100PercentValue(graph, date, value);
                    }
                    point.Y = GetValueYCoordinate(graph, adjustedValue);
                }
            }
            return point;
        }



        /// <summary>
        /// Passing 0 through the stacking adjustment gives the baseline this graph sits on, which
        /// is the top of the graphs stacked beneath it. On a normal axis this is simply the Y of
        /// zero.
        /// </summary>
        internal double GetPreviousGraphValueYCoordinate(Graph graph, DateTime date)
        {
            ValueAxis axis = graph.ValueAxis == GraphValueAxis.Left ? LeftValueAxis : RightValueAxis;
            double value = 0;
            if (axis.AxisType == ValueAxisType.Stacked)
            {
                value = axis.AdjustValue(graph, date, 0);
            }
            else if (axis.AxisType == ValueAxisType.Stacked100Percent)
            {
                value = axis.GetStacked100PercentValue(graph, date, 0);
            }
            return GetValueYCoordinate(graph, value);
        }

        /// <summary>
        /// Returns Y value coordinates for a graph and a value.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public double GetValueYCoordinate(Graph graph, double value)
        {
            ValueAxis axis = graph.ValueAxis == GraphValueAxis.Left ? LeftValueAxis : RightValueAxis;
            return axis.GetCoordinateByValue(value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the data grouping is enabled for the chart. Data grouping will make the chart more readable and the data processing much faster. If <see cref="RecalculateValues"/> is enabled, the recalculation will be based on the grouped data.
        /// </summary>
        [Category("Data")]
        public bool IsDataGroupingEnabled
        {
            get { return (bool)GetValue(IsDataGroupingEnabledProperty); }
            set { SetValue(IsDataGroupingEnabledProperty, value); }
        }

        /// <summary>Identifies the <see cref="IsDataGroupingEnabled"/> dependency property.</summary>
        public static readonly DependencyProperty IsDataGroupingEnabledProperty = DependencyProperty.Register("IsDataGroupingEnabled", typeof(bool), typeof(Chart),
            new PropertyMetadata(true, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Starting/leftmost visible date of the <see cref="Chart"/>.
        /// </summary>
        [Category("Data")]
        public DateTime StartDate
        {
            get { return (DateTime)GetValue(StartDateProperty); }
            set { SetValue(StartDateProperty, value); }
        }

        /// <summary>Identifies the <see cref="StartDate"/> dependency property.</summary>
        public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register("StartDate", typeof(DateTime), typeof(Chart),
            new PropertyMetadata(DateTime.MinValue, new PropertyChangedCallback(StartDateProperty_Changed)));

        /// <summary>
        /// A date change invalidates every part and refreshes the legend's state for the new range.
        /// </summary>
        private static void StartDateProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Chart chart = (Chart)d;
            chart.InvalidateEverything();
            chart.UpdateLegend();
        }

        /// <summary>
        /// Ending/rightmost visible date of the <see cref="Chart"/>.
        /// </summary>
        [Category("Data")]
        public DateTime EndDate
        {
            get { return (DateTime)GetValue(EndDateProperty); }
            set { SetValue(EndDateProperty, value); }
        }

        /// <summary>Identifies the <see cref="EndDate"/> dependency property.</summary>
        public static readonly DependencyProperty EndDateProperty = DependencyProperty.Register("EndDate", typeof(DateTime), typeof(Chart),
            new PropertyMetadata(DateTime.MaxValue, new PropertyChangedCallback(EndDateProperty_Changed)));

        private static void EndDateProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Chart chart = (Chart)d;
            chart.InvalidateEverything();
            chart.UpdateLegend();
        }

        private void InvalidateGraphs()
        {
            foreach (Graph graph in Graphs)
            {
                graph.InvalidateEverything();
            }
        }

        /// <summary>
        /// Gets the actual grouping interval used when displaying the data. If the data grouping is turned off using <see cref="IsDataGroupingEnabled"/>, the interval will match the grouping intervals used for the data (tick size or day, if the data is not tick data).
        /// </summary>
        public DataGroupingInterval GroupingInterval
        {
            get
            {
                // With grouping off, the data's own precision is used, or Raw when there is no
                // main data set.
                if (!IsDataGroupingEnabled)
                {
                    if (StockChart.MainDataSet == null)
                    {
                        return DataGroupingInterval.Raw;
                    }
                    return StockChart.MainDataSet.DataPrecision;
                }
                return StockChart.CurrentGroupingInterval;
            }
        }

        /// <summary>
        /// Allocation of the column width.
        /// </summary>
        [Category("Columns")]
        public double ColumnWidthAllocation
        {
            get { return (double)GetValue(ColumnWidthAllocationProperty); }
            set { SetValue(ColumnWidthAllocationProperty, value); }
        }

        /// <summary>Identifies the <see cref="ColumnWidthAllocation"/> dependency property.</summary>
        public static readonly DependencyProperty ColumnWidthAllocationProperty = DependencyProperty.Register("ColumnWidthAllocation", typeof(double), typeof(Chart),
            new PropertyMetadata(0.8, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Actual step width of the <see cref="Graph"/>, as calculated by the <see cref="DateTimeAxis"/>. Returns NaN if there is no date axis.
        /// </summary>
        public double StepWidth
        {
            get
            {
                if (DateTimeAxis != null)
                {
                    return DateTimeAxis.StepWidth;
                }
                return double.NaN;
            }
        }

        /// <summary>Actual width of the column/bullet.</summary>
        public double ColumnWidth
        {
            get
            {
                // The column width is a fraction of the step. A step of 10 with an allocation of
                // 0.8 gives 8. An allocation of zero or less gives a fixed 1, and a NaN step gives
                // NaN.
                if (ColumnWidthAllocation > 0)
                {
                    return StepWidth * ColumnWidthAllocation;
                }
                return 1;
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether compare graphs are active.
        /// </summary>
        [Category("Behavior")]
        public bool IsInComparisonMode
        {
            get { return (bool)GetValue(IsInComparisonModeProperty); }
            set { SetValue(IsInComparisonModeProperty, value); }
        }

        /// <summary>Identifies the <see cref="IsInComparisonMode"/> dependency property.</summary>
        public static readonly DependencyProperty IsInComparisonModeProperty = DependencyProperty.Register("IsInComparisonMode", typeof(bool), typeof(Chart),
            new PropertyMetadata(false, new PropertyChangedCallback(IsInComparisonModeProperty_Changed)));

        /// <summary>
        /// The comparison graphs are rebuilt right away, and layout is then invalidated.
        /// </summary>
        private static void IsInComparisonModeProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Chart chart = (Chart)d;
            chart.ProcessComparisonGraphs();
            ElementInvalidator.Invalidate(d as FrameworkElement, InvalidationType.Measure | InvalidationType.Arrange);
        }



        /// <summary>
        /// Gets or sets a value indicating whether the values shown in the graphs and balloons will be recalculated depending on the selected period, <see cref="StartDate"/> and <see cref="EndDate"/>.
        /// </summary>
        [Category("Behavior")]
        public bool RecalculateValues
        {
            get { return (bool)GetValue(RecalculateValuesProperty); }
            set { SetValue(RecalculateValuesProperty, value); }
        }

        /// <summary>Identifies the <see cref="RecalculateValues"/> dependency property.</summary>
        public static readonly DependencyProperty RecalculateValuesProperty = DependencyProperty.Register("RecalculateValues", typeof(bool), typeof(Chart),
            new PropertyMetadata(false, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets a value indicating whether the recalculation should be made starting from the first visible value in the period. If this is set to false, values will be recalculated starting from a particular date (<see cref="RecalculateFromDateTime"/>).
        /// </summary>
        [Category("Behavior")]
        public bool RecalculateFromStart
        {
            get { return (bool)GetValue(RecalculateFromStartProperty); }
            set { SetValue(RecalculateFromStartProperty, value); }
        }

        /// <summary>Identifies the <see cref="RecalculateFromStart"/> dependency property.</summary>
        public static readonly DependencyProperty RecalculateFromStartProperty = DependencyProperty.Register("RecalculateFromStart", typeof(bool), typeof(Chart),
            new PropertyMetadata(false, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets the date from which all the values will be recalculated. This property is used only if <see cref="RecalculateFromStart"/> is set to false.
        /// </summary>
        [Category("Behavior")]
        public DateTime? RecalculateFromDateTime
        {
            get { return (DateTime?)GetValue(RecalculateFromDateTimeProperty); }
            set { SetValue(RecalculateFromDateTimeProperty, value); }
        }

        /// <summary>Identifies the <see cref="RecalculateFromDateTime"/> dependency property.</summary>
        public static readonly DependencyProperty RecalculateFromDateTimeProperty = DependencyProperty.Register("RecalculateFromDateTime", typeof(DateTime?), typeof(Chart),
            new PropertyMetadata(null, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets the line thickness for all the comparison graphs. If this is not set, the line thickness set directly for each graph in <see cref="DataSet"/> will be used.
        /// </summary>
        [Category("Appearance")]
        public double ComparisonGraphLineThickness
        {
            get { return (double)GetValue(ComparisonGraphLineThicknessProperty); }
            set { SetValue(ComparisonGraphLineThicknessProperty, value); }
        }

        /// <summary>Identifies the <see cref="ComparisonGraphLineThickness"/> dependency property.</summary>
        public static readonly DependencyProperty ComparisonGraphLineThicknessProperty = DependencyProperty.Register("ComparisonGraphLineThickness", typeof(double), typeof(Chart),
            new PropertyMetadata(double.NaN, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets the line dash array for all the comparison graphs. If this is not set, the dash array set directly for each graph in <see cref="DataSet"/> will be used.
        /// </summary>
        [Category("Appearance")]
        public DoubleCollection ComparisonGraphDashArray
        {
            get { return (DoubleCollection)GetValue(ComparisonGraphDashArrayProperty); }
            set { SetValue(ComparisonGraphDashArrayProperty, value); }
        }

        /// <summary>Identifies the <see cref="ComparisonGraphDashArray"/> dependency property.</summary>
        public static readonly DependencyProperty ComparisonGraphDashArrayProperty = DependencyProperty.Register("ComparisonGraphDashArray", typeof(DoubleCollection), typeof(Chart),
            new PropertyMetadata(null, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets a value indicating whether a compare graps will use a brush of the main <see cref="DataSet"/>'s graph color of their respective <see cref="DataSet"/> or a brush provided by <see cref="DataSet"/>.
        /// </summary>
        [Category("Appearance")]
        public bool ComparisonGraphUsesMainBrush
        {
            get { return (bool)GetValue(ComparisonGraphUsesMainBrushProperty); }
            set { SetValue(ComparisonGraphUsesMainBrushProperty, value); }
        }

        /// <summary>Identifies the <see cref="ComparisonGraphUsesMainBrush"/> dependency property.</summary>
        public static readonly DependencyProperty ComparisonGraphUsesMainBrushProperty = DependencyProperty.Register("ComparisonGraphUsesMainBrush", typeof(bool), typeof(Chart),
            new PropertyMetadata(false, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Completely rebuilds the comparison charts the next time the graphs are needed.
        /// </summary>
        public void InvalidateComparisonGraphs()
        {
            _comparisonGraphsInvalid = true;
        }

        /// <summary>
        /// Rebuilds comparison charts.
        /// </summary>
        public void ProcessComparisonGraphs()
        {
            // CompareGraphs returns a copied list, so removing from Graphs inside this loop does
            // not disturb the iteration. Every earlier compare graph is dropped before new ones
            // are built.
            foreach (Graph graph in CompareGraphs)
            {
                Graphs.Remove(graph);
                _chartSetupInvalid = true;
                _comparisonGraphsInvalid = false;
            }
            if (IsInComparisonMode)
            {
                // One compare graph is built per main graph per comparison data set. For example,
                // 2 main graphs and 3 comparison sets give 6 compare graphs.
                foreach (Graph graph in MainGraphs)
                {
                    foreach (DataSet dataSet in StockChart.ComparisonDataSets)
                    {
                        Graph g = new Graph();
                        g.IsCompareGraph = true;
                        g.DataSet = dataSet;
                        g.GraphType = GraphType.Line;
                        // The comparison field takes precedence, falling back to the main graph's
                        // data field.
                        g.DataField = graph.ComparisonDataField.HasValue ? graph.ComparisonDataField.Value : graph.DataField;
                        g.PeriodValue = graph.PeriodValue;
                        g.ValueAxis = graph.ValueAxis;
                        // A NaN chart-wide thickness and a null chart-wide dash array mean the
                        // main graph's settings are copied.
                        g.LineThickness = double.IsNaN(ComparisonGraphLineThickness) ? graph.LineThickness : ComparisonGraphLineThickness;
                        g.DashArray = ComparisonGraphDashArray == null ? graph.DashArray : ComparisonGraphDashArray;
                        // A null brush leaves colour choice to the compare graph itself.
                        g.Brush = ComparisonGraphUsesMainBrush ? graph.CalculatedBrush : null;
                        g.LegendCloseLabelText = graph.LegendCloseLabelText;
                        g.LegendHighLabelText = graph.LegendHighLabelText;
                        g.LegendLowLabelText = graph.LegendLowLabelText;
                        g.LegendItemType = graph.LegendItemType;
                        g.LegendOpenLabelText = graph.LegendOpenLabelText;
                        g.LegendPeriodItemType = graph.LegendPeriodItemType;
                        g.LegendValueFormatString = graph.LegendValueFormatString;
                        g.LegendValueLabelText = graph.LegendValueLabelText;
                        // Adding graphs marks the setup invalid, so the next measure rebuilds the
                        // canvas with the new graphs in place.
                        _chartSetupInvalid = true;
                        _comparisonGraphsInvalid = false;
                        Graphs.Add(g);
                        // Graphs.Add has already put the graph on the canvas through the
                        // collection handler. The Contains check in AddGraphToCanvas makes this
                        // second call add nothing.
                        AddGraphToCanvas(g);
                    }
                }
            }
            Refresh();
        }

        /// <summary>
        /// Gets or sets a value indicating whether event balloons are displayed.
        /// </summary>
        [Category("Event bullets")]
        public bool ShowEventBalloons
        {
            get { return (bool)GetValue(ShowEventBalloonsProperty); }
            set { SetValue(ShowEventBalloonsProperty, value); }
        }

        /// <summary>Identifies the <see cref="ShowEventBalloons"/> dependency property.</summary>
        public static readonly DependencyProperty ShowEventBalloonsProperty = DependencyProperty.Register("ShowEventBalloons", typeof(bool), typeof(Chart),
            new PropertyMetadata(true, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));


        /// <summary>
        /// Gets or sets the largest grouping interval at which the event bullets are still displayed.
        /// </summary>
        [Category("Event bullets")]
        public DataGroupingInterval EventBulletThresholdPeriod
        {
            get { return (DataGroupingInterval)GetValue(EventBulletThresholdPeriodProperty); }
            set { SetValue(EventBulletThresholdPeriodProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletThresholdPeriod"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletThresholdPeriodProperty = DependencyProperty.Register("EventBulletThresholdPeriod", typeof(DataGroupingInterval), typeof(Chart),
            new PropertyMetadata(DataGroupingInterval.Year, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets the default bullet type for the event bullets.
        /// </summary>
        [Category("Event bullets")]
        public EventBulletType EventBulletType
        {
            get { return (EventBulletType)GetValue(EventBulletTypeProperty); }
            set { SetValue(EventBulletTypeProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletType"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletTypeProperty = DependencyProperty.Register("EventBulletType", typeof(EventBulletType), typeof(Chart),
            new PropertyMetadata(EventBulletType.Sign, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets the color of the bullet.
        /// </summary>
        [Category("Event bullets")]
        public Brush EventBulletFill
        {
            get { return (Brush)GetValue(EventBulletFillProperty); }
            set { SetValue(EventBulletFillProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletFill"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletFillProperty = DependencyProperty.Register("EventBulletFill", typeof(Brush), typeof(Chart),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets a hover color of the bullet.
        /// </summary>
        [Category("Event bullets")]
        public Brush EventBulletHoverFill
        {
            get { return (Brush)GetValue(EventBulletHoverFillProperty); }
            set { SetValue(EventBulletHoverFillProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletHoverFill"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletHoverFillProperty = DependencyProperty.Register("EventBulletHoverFill", typeof(Brush), typeof(Chart),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 204, 0, 0)), new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>Gets or sets the brush of the line connection the event bullet with the graph.</summary>
        [Category("Event bullets")]
        public Brush EventBulletStroke
        {
            get { return (Brush)GetValue(EventBulletStrokeProperty); }
            set { SetValue(EventBulletStrokeProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletStroke"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletStrokeProperty = DependencyProperty.Register("EventBulletStroke", typeof(Brush), typeof(Chart),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 171, 171, 171)), new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>Gets or sets the thickness of the line connecting the event bullet with the graph.</summary>
        [Category("Event bullets")]
        public double EventBulletStrokeThickness
        {
            get { return (double)GetValue(EventBulletStrokeThicknessProperty); }
            set { SetValue(EventBulletStrokeThicknessProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletStrokeThickness"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletStrokeThicknessProperty = DependencyProperty.Register("EventBulletStrokeThickness", typeof(double), typeof(Chart),
            new PropertyMetadata(double.NaN, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>Gets or sets the line dash array for the line connecting the event bullet with the graph.</summary>
        [Category("Event bullets")]
        public DoubleCollection EventBulletStrokeDashArray
        {
            get { return (DoubleCollection)GetValue(EventBulletStrokeDashArrayProperty); }
            set { SetValue(EventBulletStrokeDashArrayProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletStrokeDashArray"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletStrokeDashArrayProperty = DependencyProperty.Register("EventBulletStrokeDashArray", typeof(DoubleCollection), typeof(Chart),
            new PropertyMetadata(null, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>Gets or sets the brush of the event bullet text.</summary>
        [Category("Event bullets")]
        public Brush EventBulletTextBrush
        {
            get { return (Brush)GetValue(EventBulletTextBrushProperty); }
            set { SetValue(EventBulletTextBrushProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletTextBrush"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletTextBrushProperty = DependencyProperty.Register("EventBulletTextBrush", typeof(Brush), typeof(Chart),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)), new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets the size of a single event bullet.
        /// </summary>
        [Category("Event bullets")]
        public double EventBulletSize
        {
            get { return (double)GetValue(EventBulletSizeProperty); }
            set { SetValue(EventBulletSizeProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletSize"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletSizeProperty = DependencyProperty.Register("EventBulletSize", typeof(double), typeof(Chart),
            new PropertyMetadata(15.0, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets a value indicating whether event bullets show up on the axis as opposed to the graph itself (if set to false).
        /// </summary>
        public bool EventBulletOnAxis
        {
            get { return (bool)GetValue(EventBulletOnAxisProperty); }
            set { SetValue(EventBulletOnAxisProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletOnAxis"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletOnAxisProperty = DependencyProperty.Register("EventBulletOnAxis", typeof(bool), typeof(Chart),
            new PropertyMetadata(false, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrange)));

        /// <summary>
        /// Gets or sets a Date-formatting string to be used to format the event bullet dates for the balloon display.
        /// </summary>
        public string EventBulletDateFormatString
        {
            get { return (string)GetValue(EventBulletDateFormatStringProperty); }
            set { SetValue(EventBulletDateFormatStringProperty, value); }
        }

        /// <summary>Identifies the <see cref="EventBulletDateFormatString"/> dependency property.</summary>
        public static readonly DependencyProperty EventBulletDateFormatStringProperty = DependencyProperty.Register("EventBulletDateFormatString", typeof(string), typeof(Chart),
            new PropertyMetadata("d"));

        /// <summary>
        /// Gets the current <see cref="System.DateTime"/> on which a mouse cursor is placed. This value is used for attaching chart elements to each other. If this is set (i.e. no longer null), the mouse is over the chart and the element generating <see cref="CurrentDateTime"/> is moved to the <see cref="CurrentDateTime"/> coordinates.
        /// </summary>
        public DateTime? CurrentDateTime
        {
            get { return (DateTime?)GetValue(CurrentDateTimeProperty); }
            set { SetValue(CurrentDateTimeProperty, value); }
        }

        /// <summary>Identifies the <see cref="CurrentDateTime"/> dependency property.</summary>
        public static readonly DependencyProperty CurrentDateTimeProperty = DependencyProperty.Register("CurrentDateTime", typeof(DateTime?), typeof(Chart),
            new PropertyMetadata(null));

        /// <summary>
        /// Gets a <see cref="Primitives.Legend"/> displayed on the respective <see cref="Chart"/>.
        /// </summary>
        public Legend Legend
        {
            get { return (Legend)GetValue(LegendProperty); }
            set { SetValue(LegendProperty, value); }
        }

        /// <summary>Identifies the <see cref="Legend"/> dependency property.</summary>
        public static readonly DependencyProperty LegendProperty = DependencyProperty.Register("Legend", typeof(Legend), typeof(Chart),
            new PropertyMetadata(null, new PropertyChangedCallback(LegendProperty_Changed)));

        private static void LegendProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Chart chart = (Chart)d;
            if (e.OldValue != null)
            {
                chart.RemoveLegend((Legend)e.OldValue);
            }
            if (e.NewValue != null)
            {
                chart.AddLegend();
            }
            ElementInvalidator.Invalidate(d as FrameworkElement, InvalidationType.Measure | InvalidationType.Arrange);
        }


        private void AddLegend()
        {
            if (Legend == null)
            {
                Legend = new Legend();
            }
            Legend.Chart = this;
            Legend.SetValue(Grid.RowProperty, 0);
            Binding binding = new Binding();
            binding.Source = this;
            binding.Path = new PropertyPath("CurrentDateTime");
            Legend.SetBinding(AlvaTro.Windows.Stock.Primitives.Legend.CurrentDateTimeProperty, binding);
            // The legend canvas and the size handlers are attached only once, even when AddLegend
            // runs again on a template reapply. RemoveLegend detaches them, so a new Legend value
            // is attached afresh.
            if (_mainPanel != null && !_mainPanel.Children.Contains(_legendCanvas))
            {
                _legendCanvas.Children.Add(Legend);
                _mainPanel.SizeChanged += new SizeChangedEventHandler(_mainPanel_SizeChanged);
                Legend.SizeChanged += new SizeChangedEventHandler(Legend_SizeChanged);
                _mainPanel.Children.Add(_legendCanvas);
                
            }

            // The legend's IsEnabled controls whether it is shown.
            if (Legend.IsEnabled)
            {
                Legend.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                Legend.Visibility = System.Windows.Visibility.Collapsed;
            }

        }

        void Legend_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A Canvas does not size to its children, so its height is set to the legend's height
            // plus its vertical margins. A legend 20 high with margins of 5 and 5 gives 30.
            _legendCanvas.Height = e.NewSize.Height + ((Legend)sender).Margin.Top + ((Legend)sender).Margin.Bottom;
        }

        void _mainPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The legend is stretched to the panel width, because it sits in a Canvas that gives
            // it no width.
            _legendCanvas.Width = e.NewSize.Width;
            Legend.Width = e.NewSize.Width;
        }

        /// <summary>
        /// Requests <see cref="Primitives.Legend"/> status update. Normally, this is done automatically. If you need to manualy update the legend, you can do it by using this method.
        /// </summary>
        public void UpdateLegend()
        {
            if (Legend != null)
            {
                Legend.UpdateStateIndicators();
            }
        }

        private void RemoveLegend(Legend legend)
        {
            if (_mainPanel != null && legend != null && _legendCanvas.Children.Contains(legend))
            {
                _legendCanvas.Children.Remove(legend);
                legend.SizeChanged -= new SizeChangedEventHandler(Legend_SizeChanged);
                _mainPanel.SizeChanged -= new SizeChangedEventHandler(_mainPanel_SizeChanged);
                _mainPanel.Children.Remove(_legendCanvas);
            }
        }






        /// <summary>
        /// Gets a collection of <see cref="EventBullet"/>s to be displayed on the chart.
        /// </summary>
        [Category("Data")]
        public ObservableCollection<EventBullet> EventBullets
        {
            get { return _eventBullets; }
        }

        /// <summary>
        /// Invalidates the chart itself, the plot area, the axes, the grids and every graph.
        /// </summary>
        private void InvalidateEverything()
        {
            InvalidateMeasure();
            InvalidateVisual();
            if (_plotArea != null)
            {
                _plotArea.InvalidateMeasure();
            }
            if (LeftValueAxis != null)
            {
                LeftValueAxis.InvalidateMeasure();
            }
            if (RightValueAxis != null)
            {
                RightValueAxis.InvalidateMeasure();
            }
            if (DateTimeAxis != null)
            {
                DateTimeAxis.InvalidateEverything();
            }
            if (LeftValueAxisGrid != null)
            {
                LeftValueAxisGrid.InvalidateMeasure();
            }
            if (RightValueAxisGrid != null)
            {
                RightValueAxisGrid.InvalidateMeasure();
            }
            if (DateTimeAxisGrid != null)
            {
                DateTimeAxisGrid.InvalidateMeasure();
            }
            foreach (Graph graph in Graphs)
            {
                graph.InvalidateEverything();
            }
        }

        /// <summary>
        /// Invalidates all chart elements. This method is similar to <see cref="ElementInvalidator"/> call.
        /// </summary>
        public void Refresh()
        {
            // Invalidation is skipped until the control is loaded.
            if (this.IsLoaded)
            {
                InvalidateEverything();
            }
        }

        internal PathGeometry GetPreviousGraphFillVisual(Graph graph)
        {
            PathGeometry previousGraphVisual = null;
            ValueAxis graphAxis = graph.ValueAxis == GraphValueAxis.Left ? LeftValueAxis : RightValueAxis;
            if (graphAxis.AxisType != ValueAxisType.Normal)
            {
                int graphIndex = graphAxis.Graphs.IndexOf(graph);
                int prevGraphIndex = graphIndex - 1;

                // Hidden graphs are skipped, so the fill of the nearest visible graph below is
                // used. The result is null on a normal axis or when no visible graph lies below.
                while (prevGraphIndex > -1 && graphAxis.Graphs[prevGraphIndex].Visibility != System.Windows.Visibility.Visible)
                {
                    prevGraphIndex--;
                }
                if (prevGraphIndex > -1)
                {
                    previousGraphVisual = graphAxis.Graphs[prevGraphIndex].GetGraphFillVisual();
                }
            }
            return previousGraphVisual;
        }

        internal bool IsGraphStacked(Graph graph)
        {
            ValueAxis graphAxis = graph.ValueAxis == GraphValueAxis.Left ? LeftValueAxis : RightValueAxis;
            if (graphAxis.AxisType != ValueAxisType.Normal)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Hides this chart.
        /// </summary>
        public void Collapse()
        {
            // Nothing happens when the chart has no parent StockChart, because the grid layout is
            // owned by StockChart.
            if (StockChart != null)
            {
                Visibility = System.Windows.Visibility.Collapsed;
                StockChart.SetupChartGrid();
            }
        }

        /// <summary>
        /// Shows this chart.
        /// </summary>
        public void Show()
        {
            if (StockChart != null)
            {
                Visibility = System.Windows.Visibility.Visible;
                StockChart.SetupChartGrid();
            }
        }

        internal void RemoveEventBulletsFromCanvas(IList bullets)
        {
            // OldItems is null for Add notifications, and then nothing is removed; so is the
            // canvas before the template is applied, when no bullet can be on it yet.
            if (bullets != null && ChartCanvas != null)
            {
                foreach (EventBullet bullet in bullets)
                {
                    ChartCanvas.Children.Remove(bullet);
                }
            }
        }
    }
}
