using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Markup;
using System.Collections.Specialized;
using System.Collections.ObjectModel;

using AlvaTro.Windows.Stock.Data;
using AlvaTro.Windows.Stock.Util;
using AlvaTro.Windows.Stock.Primitives;

namespace AlvaTro.Windows.Stock
{
	/// <summary>
	/// This is the base graph class - it draws a graph on the assigned value axis with according to data
	/// </summary>
    [ContentProperty("EventBullets")]
    public class Graph : FrameworkElement
    {
        #region Initialiation

        /// <summary>
        /// Child elements written inside a Graph in XAML go into EventBullets, the ContentProperty.
        /// All dependency properties are registered in this static constructor, and their public
        /// static readonly fields are assigned only here.
        /// </summary>
        static Graph()
        {
            TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(Graph),
                new PropertyMetadata(string.Empty));

            // ValueAxis alone uses the invalidator that also re-measures and re-arranges the
            // visual parent.
            ValueAxisProperty = DependencyProperty.Register("ValueAxis", typeof(GraphValueAxis), typeof(Graph),
                new PropertyMetadata(GraphValueAxis.Left, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisualParentMeasureArrange));

            GraphTypeProperty = DependencyProperty.Register("GraphType", typeof(GraphType), typeof(Graph),
                new PropertyMetadata(GraphType.Line, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

            DataFieldProperty = DependencyProperty.Register("DataField", typeof(DataItemField), typeof(Graph),
                new PropertyMetadata(DataItemField.Value, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

            PeriodValueProperty = DependencyProperty.Register("PeriodValue", typeof(PeriodValue), typeof(Graph),
                new PropertyMetadata(PeriodValue.Last, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

            ComparisonDataFieldProperty = DependencyProperty.Register("ComparisonDataField", typeof(DataItemField?), typeof(Graph),
                new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

            // DataSetID and DataSet have their own callbacks, which resolve the data set and
            // rebind the title before invalidating.
            DataSetIDProperty = DependencyProperty.Register("DataSetID", typeof(string), typeof(Graph),
                new PropertyMetadata(string.Empty, DataSetIDProperty_Changed));

            DataSetProperty = DependencyProperty.Register("DataSet", typeof(DataSet), typeof(Graph),
                new PropertyMetadata(null, DataSetProperty_Changed));

            ConnectOverGapsProperty = DependencyProperty.Register("ConnectOverGaps", typeof(bool), typeof(Graph),
                new PropertyMetadata(true, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

            BrushProperty = DependencyProperty.Register("Brush", typeof(Brush), typeof(Graph),
                new PropertyMetadata(null, BrushProperty_Changed));

            NegativeBarBorderBrushProperty = DependencyProperty.Register("NegativeBarBorderBrush", typeof(Brush), typeof(Graph),
                new PropertyMetadata(null, BrushProperty_Changed));

            PositiveBarBorderBrushProperty = DependencyProperty.Register("PositiveBarBorderBrush", typeof(Brush), typeof(Graph),
                new PropertyMetadata(null, BrushProperty_Changed));

            IsFilledProperty = DependencyProperty.Register("IsFilled", typeof(bool), typeof(Graph),
                new PropertyMetadata(false, ElementInvalidator.PropertyChanged_InvalidateVisual));

            FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(Graph),
                new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateVisual));

            PositiveBrushProperty = DependencyProperty.Register("PositiveBrush", typeof(Brush), typeof(Graph),
                new PropertyMetadata(new SolidColorBrush(Color.FromArgb(0xff, 0x00, 0xcc, 0x00)), ElementInvalidator.PropertyChanged_InvalidateVisual));

            NegativeBrushProperty = DependencyProperty.Register("NegativeBrush", typeof(Brush), typeof(Graph),
                new PropertyMetadata(new SolidColorBrush(Color.FromArgb(0xff, 0xcc, 0x00, 0x00)), ElementInvalidator.PropertyChanged_InvalidateVisual));

            UsePositiveNegativeBrushForColumnsProperty = DependencyProperty.Register("UsePositiveNegativeBrushForColumns", typeof(bool), typeof(Graph),
                new PropertyMetadata(false, ElementInvalidator.PropertyChanged_InvalidateVisual));

            BulletTypeProperty = DependencyProperty.Register("BulletType", typeof(GraphBulletType), typeof(Graph),
                new PropertyMetadata(GraphBulletType.None, ElementInvalidator.PropertyChanged_InvalidateVisual));

            BulletSizeProperty = DependencyProperty.Register("BulletSize", typeof(double), typeof(Graph),
                new PropertyMetadata(6.0, ElementInvalidator.PropertyChanged_InvalidateVisual));

            BulletBrushProperty = DependencyProperty.Register("BulletBrush", typeof(Brush), typeof(Graph),
                new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateVisual));

            // CalculatedBrush has no public setter and no callback; it is written only by
            // SetCalculatedBrush.
            CalculatedBrushProperty = DependencyProperty.Register("CalculatedBrush", typeof(Brush), typeof(Graph),
                new PropertyMetadata(null));

            LineThicknessProperty = DependencyProperty.Register("LineThickness", typeof(double), typeof(Graph),
                new PropertyMetadata(1.0, ElementInvalidator.PropertyChanged_InvalidateVisual));

            DashArrayProperty = DependencyProperty.Register("DashArray", typeof(DoubleCollection), typeof(Graph),
                new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateVisual));

            IsIncludedInMinMaxCalculationsProperty = DependencyProperty.Register("IsIncludedInMinMaxCalculations", typeof(bool), typeof(Graph),
                new PropertyMetadata(true, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

            CursorBrushProperty = DependencyProperty.Register("CursorBrush", typeof(Brush), typeof(Graph),
                new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateVisual));

            CursorSizeProperty = DependencyProperty.Register("CursorSize", typeof(double), typeof(Graph),
                new PropertyMetadata(10.0, ElementInvalidator.PropertyChanged_InvalidateVisual));

            ShowDataSetEventsProperty = DependencyProperty.Register("ShowDataSetEvents", typeof(bool), typeof(Graph),
                new PropertyMetadata(false, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

            CurrentDateTimeProperty = DependencyProperty.Register("CurrentDateTime", typeof(DateTime?), typeof(Graph),
                new PropertyMetadata(null, CurrentDateTimeProperty_Changed));

            CurrentDataItemProperty = DependencyProperty.Register("CurrentDataItem", typeof(AggregateDataItem), typeof(Graph),
                new PropertyMetadata(null, CurrentDataItemProperty_Changed));

            // The legend properties from here on carry no change callback, so changing one of them
            // does not redraw anything or update the legend by itself.
            LegendItemTypeProperty = DependencyProperty.Register("LegendItemType", typeof(LegendItemType), typeof(Graph),
                new PropertyMetadata(LegendItemType.Value));

            LegendPeriodItemTypeProperty = DependencyProperty.Register("LegendPeriodItemType", typeof(LegendItemType), typeof(Graph),
                new PropertyMetadata(LegendItemType.OpenClose));

            LegendValueFormatStringProperty = DependencyProperty.Register("LegendValueFormatString", typeof(string), typeof(Graph),
                new PropertyMetadata("0.##"));

            LegendPeriodValueFormatStringProperty = DependencyProperty.Register("LegendPeriodValueFormatString", typeof(string), typeof(Graph),
                new PropertyMetadata(null));

            LegendValueLabelTextProperty = DependencyProperty.Register("LegendValueLabelText", typeof(string), typeof(Graph),
                new PropertyMetadata("value: "));

            LegendOpenLabelTextProperty = DependencyProperty.Register("LegendOpenLabelText", typeof(string), typeof(Graph),
                new PropertyMetadata("open: "));

            LegendHighLabelTextProperty = DependencyProperty.Register("LegendHighLabelText", typeof(string), typeof(Graph),
                new PropertyMetadata("high: "));

            LegendLowLabelTextProperty = DependencyProperty.Register("LegendLowLabelText", typeof(string), typeof(Graph),
                new PropertyMetadata("low: "));

            LegendCloseLabelTextProperty = DependencyProperty.Register("LegendCloseLabelText", typeof(string), typeof(Graph),
                new PropertyMetadata("close: "));

            ShowLegendKeyProperty = DependencyProperty.Register("ShowLegendKey", typeof(bool), typeof(Graph),
                new PropertyMetadata(true));

            ShowLegendTitleProperty = DependencyProperty.Register("ShowLegendTitle", typeof(bool), typeof(Graph),
                new PropertyMetadata(true));

            // AutoSkipValues has no change callback, so a new value takes effect on the next
            // render.
            AutoSkipValuesProperty = DependencyProperty.Register("AutoSkipValues", typeof(bool), typeof(Graph),
                new PropertyMetadata(false));

            // Visibility is re-declared for Graph so that showing or hiding one graph re-measures
            // and re-arranges it and its parent, and also calls VisibilityProperty_Changed.
            FrameworkPropertyMetadata visibleMetadata = new FrameworkPropertyMetadata();
            visibleMetadata.AffectsArrange = true;
            visibleMetadata.AffectsMeasure = true;
            visibleMetadata.AffectsParentArrange = true;
            visibleMetadata.AffectsParentMeasure = true;
            visibleMetadata.AffectsRender = true;
            visibleMetadata.PropertyChangedCallback += VisibilityProperty_Changed;
            Graph.VisibilityProperty.OverrideMetadata(typeof(Graph), visibleMetadata);
        }

        /// <summary>
        /// Called when the <see cref="Visibility" /> property value changes.
        /// </summary>
        /// <param name="d">
        /// Reference to the <see cref="Graph"/> in which the property has changed.
        /// </param>
        /// <param name="e"> Event arguments. </param>
        private static void VisibilityProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph graphElement = (Graph)d;
            // A visibility change asks the whole chart to refresh. Without a chart, only the
            // invalidation declared in the metadata applies.
            if (graphElement.Chart != null)
            {
                graphElement.Chart.Refresh();
            }
        }

        /// <summary>
        /// The list starts stale so that the first read of VisibleDataItems builds it.
        /// </summary>
        private bool _visibleDataItemsInvalid = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="Graph" /> class.
        /// </summary>
        public Graph()
        {
            // This keeps the chart's canvas in step when event bullets are removed from or
            // replaced in the collection.
            _eventBullets.CollectionChanged += _eventBullets_CollectionChanged;
        }

        /// <summary>
        /// Remove disposed items from canvas
        /// </summary>
        private void _eventBullets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only OldItems goes to the chart; it is null for additions and is passed on as is.
            // A Reset carries no OldItems, so this graph's own bullets are then found on the
            // canvas. Nothing happens while the graph has no chart.
            if (this.Chart != null)
            {
                if (e.Action == NotifyCollectionChangedAction.Reset && this.Chart.ChartCanvas != null)
                {
                    this.Chart.RemoveEventBulletsFromCanvas(this.Chart.ChartCanvas.Children.OfType<EventBullet>().Where(f => f.Graph == this && !_dataSetEventBullets.Contains(f)).ToList());
                }
                this.Chart.RemoveEventBulletsFromCanvas(e.OldItems);
            }
        }

        #endregion

        #region Chart

        private Chart _chart = null;

        /// <summary>
        /// Gets or internally sets the <see cref="Chart" /> where the
        /// <see cref="Graph" /> object is displayed.
        /// </summary>
        /// <value>
        /// The alvaTro <see cref="Chart" /> where the <see cref="Graph" /> object is
        /// displayed.
        /// </value>
        public Chart Chart
        {
            get { return _chart; }
            internal set
            {
                _chart = value;
                // Attaching to a chart is the first point where DataSetID or MainDataSet can be
                // resolved, so the data set is set up here.
                SetDataSet();
            }
        }

        #endregion

        #region Title

        /// <summary>
        /// Identifies the <seealso cref="Title" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty TitleProperty;

        /// <summary>
        /// Gets or sets an identifying text for this graph. It is shown in legend (if it is set) and in ballon, when a user
        /// rolls-over a data item of this graph.
        /// </summary>
        /// <value>
        /// An identifying text for this graph. It is shown in legend (if it is set) and in ballon, when a user
        /// rolls-over a data item of this graph.
        /// </value>
        [Category("Data")]
        public string Title
        {
            get { return (string)this.GetValue(TitleProperty); }
            set { this.SetValue(TitleProperty, value); }
        }

        #endregion

        #region ValueAxis

        /// <summary>
        /// Identifies the <seealso cref="ValueAxis" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueAxisProperty;

        /// <summary>
        /// Gets or sets the value axis (left or right) to which this graph should be assigned.
        /// </summary>
        /// <value>
        /// A value axis (left or right) to which this graph should be assigned.
        /// </value>
        [Category("Data")]
        public GraphValueAxis ValueAxis
        {
            get { return (GraphValueAxis)this.GetValue(ValueAxisProperty); }
            set { this.SetValue(ValueAxisProperty, value); }
        }

        #endregion

        #region GraphType

        /// <summary>
        /// Identifies the <seealso cref="GraphType" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty GraphTypeProperty;

        /// <summary>
        /// Gets or sets the type of graph to be displayed.
        /// </summary>
        /// <value>
        /// A type of graph to be displayed.
        /// </value>
        [Category("Appearance")]
        public GraphType GraphType
        {
            get { return (GraphType)this.GetValue(GraphTypeProperty); }
            set { this.SetValue(GraphTypeProperty, value); }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="Graph" /> is single valued or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if <see cref="Graph" /> is single valued; otherwise, <c>false</c>.
        /// </value>
        public bool IsSingleValueGraph
        {
            // Only Candlestick and OHLC are multi-valued; every other type, including any not
            // listed here, counts as single-valued.
            get
            {
                if (GraphType == Stock.GraphType.Candlestick ||
                     GraphType == Stock.GraphType.Ohlc)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        #endregion

        #region Data properties

        /// <summary>
        /// Identifies the <seealso cref="DataField" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty DataFieldProperty;

        /// <summary>
        /// Gets or sets the data field from which the value of data items should be taken.
        /// </summary>
        /// <value>
        /// A data field to take the value of data items from.
        /// </value>
        [Category("Data")]
        public DataItemField DataField
        {
            get { return (DataItemField)this.GetValue(DataFieldProperty); }
            set { this.SetValue(DataFieldProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="PeriodValue" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty PeriodValueProperty;

        /// <summary>
        /// If you are setting chart to show aggregated data, you can set what value for particular period will be used - you
        /// can use minimum, maximum, open, close or average value.
        /// </summary>
        /// <value>
        /// A type of value that will be used when showing aggregated chart.
        /// </value>
        [Category("Data")]
        public PeriodValue PeriodValue
        {
            get { return (PeriodValue)this.GetValue(PeriodValueProperty); }
            set { this.SetValue(PeriodValueProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="ComparisonDataField" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ComparisonDataFieldProperty;

        /// <summary>
        /// Gets or sets a comparison data field from which the value of data items should be taken.
        /// </summary>
        /// <value>
        /// A comparison data field from which the value of data items should be taken.
        /// </value>
        [Category("Data")]
        public DataItemField? ComparisonDataField
        {
            get { return (DataItemField?)this.GetValue(ComparisonDataFieldProperty); }
            set { this.SetValue(ComparisonDataFieldProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="DataSetID" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty DataSetIDProperty;

        private static void DataSetIDProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph graphElement = d as Graph;
            // The ID can only be resolved once the graph has a chart with a stock chart. Until
            // then, the Chart setter and RenderGraph call SetDataSet later. The visible items are
            // marked stale after resolving because they belong to the old set. The layout and
            // visual invalidation runs in either case.
            if (graphElement is Graph && graphElement.Chart != null && graphElement.Chart.StockChart != null)
            {
                graphElement.SetDataSet();
                graphElement._visibleDataItemsInvalid = true;
            }
            ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual(d, e);
        }

        /// <summary>
        /// Gets or sets the ID of the <see cref="DataSet" /> for this <see cref="Graph" />.
        /// </summary>
        /// <value>
        /// A unique ID of the <see cref="DataSet" /> for this <see cref="Graph" />.
        /// </value>
        [Category("Data")]
        public string DataSetID
        {
            get { return (string)this.GetValue(DataSetIDProperty); }
            set { this.SetValue(DataSetIDProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="DataSet" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty DataSetProperty;

        /// <summary>
        /// Gets or sets the data set to which this <see cref="Graph" /> object refers.
        /// </summary>
        /// <value>
        /// A data set to which this <see cref="Graph" /> object refers.
        /// </value>
        public DataSet DataSet
        {
            get { return (DataSet)this.GetValue(DataSetProperty); }
            set { this.SetValue(DataSetProperty, value); }
        }

        private static void DataSetProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph graphElement = (Graph)d;
            if (e.NewValue != null)
            {
                DataSet ds = (DataSet)e.NewValue;
                // The Title is re-bound to the new data set's ShortTitle only when there was no
                // previous data set, or when the current Title still equals the previous set's
                // ShortTitle. A title that differs from it is left alone. The old binding is
                // cleared first so that the new one is the only source.
                if (e.OldValue == null || ((DataSet)e.OldValue).ShortTitle == graphElement.Title)
                {
                    BindingOperations.ClearBinding(graphElement, Graph.TitleProperty);
                    Binding b = new Binding();
                    b.Source = ds;
                    b.Path = new PropertyPath("ShortTitle");
                    graphElement.SetBinding(Graph.TitleProperty, b);
                }
                graphElement.SetCalculatedBrush();
            }
            // This also runs for a null new value, so removing the data set still marks the
            // visible items stale and redraws. The old set's event bullets are dropped, and the
            // new set's are built on the next read of DataSetEventBullets.
            if (graphElement.Chart != null && graphElement.Chart.ChartCanvas != null)
            {
                graphElement.Chart.RemoveEventBulletsFromCanvas(graphElement._dataSetEventBullets);
            }
            graphElement._dataSetEventBullets.Clear();
            graphElement._dataSetEventBulletsInvalid = true;
            graphElement.InvalidateEverything();
        }

        private void SetDataSet()
        {
            if (this.Chart != null && this.Chart.StockChart != null)
            {
                // With neither DataSet nor DataSetID given, DataSet is bound to the stock chart's
                // MainDataSet, so the graph follows it when it changes. An empty DataSetID counts
                // as not set.
                if (DataSet == null && string.IsNullOrEmpty(DataSetID))
                {
                    Binding b = new Binding();
                    b.Source = this.Chart.StockChart;
                    b.Path = new PropertyPath("MainDataSet");
                    this.SetBinding(Graph.DataSetProperty, b);
                }
                else
                {
                    DataSet ds = DataSet;
                    if (!string.IsNullOrEmpty(DataSetID))
                    {
                        ds = this.Chart.StockChart.GetDataSetByID(DataSetID);
                    }
                    // Writing DataSet sets a local value, which replaces any binding on it, such
                    // as the MainDataSet binding. So it is written only when the resolved set
                    // differs from the current one.
                    if (ds != DataSet)
                    {
                        DataSet = ds;
                    }
                }
            }
        }

        #endregion

        #region Visible data items

        private List<AggregateDataItem> _visibleDataItems = new List<AggregateDataItem>();

        /// <summary>
        /// Gets the minimum of <see cref="VisibleDataItems" />.
        /// </summary>
        /// <param name="fromDate">The <see cref="DateTime"/> value that specifies what are the visible dates.</param>
        /// <param name="toDate">The <see cref="DateTime"/> value that specifies what are the visible dates.</param>
        /// <returns>The minimum value of <see cref="VisibleDataItems" />.</returns>
        public double GetMinimumValue(DateTime fromDate, DateTime toDate)
        {
            List<AggregateDataItem> items = VisibleDataItems;
            // The result is NaN when nothing is visible. Otherwise the minimum of the field chosen
            // with PeriodValue is passed through AdjustValue.
            double value = double.NaN;
            if (items != null && items.Count > 0)
            {
                DataItemField valueField;
                // Candlestick and OHLC graphs reach down to their Low, so the axis minimum uses
                // Low whatever DataField is set.
                if (GraphType == Stock.GraphType.Candlestick || GraphType == Stock.GraphType.Ohlc)
                {
                    valueField = DataItemField.Low;
                }
                else
                {
                    valueField = DataField;
                }

                value = AdjustValue(VisibleDataItems.Min(AggregateDataItem.FieldSelector(valueField, this.PeriodValue)));
            }
            return value;
        }

        /// <summary>
        /// Gets the maximum of <see cref="VisibleDataItems" />.
        /// </summary>
        /// <param name="fromDate">The <see cref="DateTime"/> value that specifies what are the visible dates.</param>
        /// <param name="toDate">The <see cref="DateTime"/> value that specifies what are the visible dates.</param>
        /// <returns>The maximum value of <see cref="VisibleDataItems" />.</returns>
        public double GetMaximumValue(DateTime fromDate, DateTime toDate)
        {
            List<AggregateDataItem> items = VisibleDataItems;
            double value = double.NaN;
            if (items != null && items.Count > 0)
            {
                DataItemField valueField;
                // Likewise, the axis maximum uses High for these types so that the whole high-low
                // line fits.
                if (GraphType == Stock.GraphType.Candlestick || GraphType == Stock.GraphType.Ohlc)
                {
                    valueField = DataItemField.High;
                }
                else
                {
                    valueField = DataField;
                }

                value = AdjustValue(VisibleDataItems.Max(AggregateDataItem.FieldSelector(valueField, this.PeriodValue)));
            }
            return value;
        }

        /// <summary>
        /// Gets the current dataset for the graph, depending from the current grouping interval of the parent <see cref="Chart" />.
        /// </summary>
        /// <value>
        /// Current dataset for the graph, depending from the current grouping interval of the parent <see cref="Chart" />.
        /// </value>
        public AggregateDataSet ActiveDataSet
        {
            get
            {
                AggregateDataSet ads = null;
                // This is null when the data set, chart or stock chart is missing, or when the
                // data set holds no aggregate for the chart's current grouping interval.
                if (DataSet != null && Chart != null && Chart.StockChart != null)
                {
                    DataGroupingInterval interval = Chart.GroupingInterval;
                    if (DataSet.AggregateData.ContainsKey(interval))
                    {
                        ads = DataSet.AggregateData[interval];
                    }
                }

                return ads;
            }
        }

        private bool IsDataItemAtIndexDrawable(AggregateDataSet dataSet, int i)
        {
            if ((dataSet.Items[i].Date >= this.Chart.StartDate && dataSet.Items[i].Date <= this.Chart.EndDate) ||
               (i < dataSet.Items.Count - 1 && dataSet.Items[i + 1].Date >= this.Chart.StartDate) ||
               (i > 0 && dataSet.Items[i - 1].Date <= this.Chart.EndDate))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private void SetVisibleDataItems()
        {
            _visibleDataItems = new List<AggregateDataItem>();

            if (this.ActiveDataSet != null)
            {
                // The flag is cleared before the list is rebuilt because SetBaseValue below reads
                // VisibleDataItems, and with the flag still set that read would call back into
                // this method. If ActiveDataSet is null, the flag stays set and the next read
                // tries again; until then the list is empty.
                _visibleDataItemsInvalid = false;

                // One item before StartDate and one after EndDate are kept, so the line and fill
                // run out to both plot edges instead of stopping at the first and last in-range
                // points. The clip pushed during rendering hides what lies outside. For daily
                // items on days 1 to 10 and a viewport from day 3 to day 7, the list holds days 2
                // to 8. When no item lies beyond an edge, that edge falls back to the chart date
                // itself.
                AggregateDataItem firstItem = this.ActiveDataSet.Items.Where(f => f.Date < this.Chart.StartDate).LastOrDefault();
                DateTime startDate = firstItem != null ? firstItem.Date : this.Chart.StartDate;
                AggregateDataItem lastItem = this.ActiveDataSet.Items.Where(f => f.Date > this.Chart.EndDate).FirstOrDefault();
                DateTime endDate = lastItem != null ? lastItem.Date : this.Chart.EndDate;

                _visibleDataItems = this.ActiveDataSet.Items.Where(f => f.Date >= startDate && f.Date <= endDate).ToList();
                // BaseValue is set before the axes are recalculated because GetMinimumValue and
                // GetMaximumValue pass their results through AdjustValue, which in percent mode
                // divides by BaseValue.
                SetBaseValue();
                this.Chart.RecalculateValueAxes();

                // The legend is not updated while the chart's arranging counter is non-zero.
                if (this.Chart._isArranging == 0)
                {
                    this.Chart.UpdateLegend();
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="List{AggregateDataItem}" /> with data items that are displayed in the current viewport (between
        /// <see cref="Chart.StartDate" /> and <see cref="Chart.EndDate" />).
        /// </summary>
        /// <value>
        /// A <see cref="List{AggregateDataItem}" /> with data items that are displayed in the current viewport.
        /// </value>
        public List<AggregateDataItem> VisibleDataItems
        {
            get
            {
                if (_visibleDataItemsInvalid)
                {
                    SetVisibleDataItems();
                }
                return _visibleDataItems;
            }
        }

        #endregion

        #region Adjusted values

        /// <summary>
        /// Calculates the value of BaseValue.
        /// </summary>
        private void SetBaseValue()
        {
            AggregateDataItem baseValueDataItem = null;
                
            if (this.Chart.RecalculateFromStart)
	        {
		        // RecalculateFromStart takes the first item of the whole active data set, not of
		        // the visible range.
		        baseValueDataItem = this.ActiveDataSet.Items.FirstOrDefault();
	        }
	        else if (this.Chart.RecalculateFromDateTime.HasValue)
	        {
                // The recalculation date is looked up in the Raw interval whatever the grouping.
                // The lookup tries an exact date match first, then the last item before that date,
                // then the first item after it. The base value is still read with this graph's
                // DataField and PeriodValue.
                baseValueDataItem = DataSet.AggregateData[DataGroupingInterval.Raw].Items.FirstOrDefault(f=>f.Date==this.Chart.RecalculateFromDateTime.Value);
                if (baseValueDataItem == null)
                {
                    baseValueDataItem = DataSet.AggregateData[DataGroupingInterval.Raw].Items.LastOrDefault(f => f.Date < this.Chart.RecalculateFromDateTime.Value);
                }
                if (baseValueDataItem == null)
                {
                    baseValueDataItem = DataSet.AggregateData[DataGroupingInterval.Raw].Items.FirstOrDefault(f => f.Date > this.Chart.RecalculateFromDateTime.Value);
                }
	        }
	        else if (VisibleDataItems.Count > 0)
	        {
		        // With no recalculation setting, the base is the first visible item. The item
		        // before StartDate kept by SetVisibleDataItems is skipped when a second item
		        // exists. The comparison uses StartDate mapped by GetGroupingDateTime for the
		        // current interval, so an item dated exactly on that mapped date is taken as the
		        // base.
		        if (VisibleDataItems[0].Date < this.Chart.StartDate.GetGroupingDateTime(this.Chart.GroupingInterval) &&
			        VisibleDataItems.Count > 1)
		        {
			        baseValueDataItem = VisibleDataItems[1];
		        }
		        else
		        {
			        baseValueDataItem = VisibleDataItems[0];
		        }
	        }

            if (baseValueDataItem != null)
	        {
		        this._baseValue = baseValueDataItem.GetValue(this.DataField, this.PeriodValue);
	        }
	        else
	        {
                // With no base item, BaseValue becomes NaN, and so does every percent-adjusted
                // value.
                _baseValue = double.NaN;
	        }
        }

        private double _baseValue;

        /// <summary>
        /// A value of a first visible data item
        /// </summary>
        public double BaseValue
        {
            get { return _baseValue; }
        }

        /// <summary>
        /// Adjusts the specified Y-value to the current viewport.
        /// </summary>
        /// <param name="value">A value to adjust.</param>
        /// <returns>An adjusted Y-value.</returns>
        public double AdjustValue(double value)
        {
            // Values are expressed as percent change from BaseValue only when the chart's
            // RecalculateValues is on; otherwise they pass unchanged.
            if (this.Chart.RecalculateValues)
            {
                return GetPercentChange(value);
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Gets the value change in respect to <see cref="BaseValue" />.
        /// </summary>
        /// <param name="value">A value to calculate change for.</param>
        /// <returns>The value change in respect to <see cref="BaseValue" />.</returns>
        public double GetValueChange(double value)
        {
            // With BaseValue 50, a value of 47.5 gives -2.5.
            return value - this.BaseValue;
        }

        /// <summary>
        /// Gets the percent change in respect to <see cref="BaseValue" />.
        /// </summary>
        /// <param name="value">A value to calculate change for.</param>
        /// <returns>The percent change in respect to <see cref="BaseValue" />.</returns>
        public double GetPercentChange(double value)
        {
            // This is the percent change from BaseValue. With BaseValue 50, a value of 55 gives 10
            // and a value of 45 gives -10. A BaseValue of 0 yields an infinity, or NaN for a value
            // of 0, following double division.
            return value / this.BaseValue * 100 - 100;
        }

        #endregion

        #region Appearance/rendering

        /// <summary>
        /// Identifies the <seealso cref="ConnectOverGaps" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ConnectOverGapsProperty;

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Graph" /> should connect data items with gaps between.
        /// </summary>
        /// <value>
        /// <c>true</c> if <see cref="Graph" /> connects data items with gaps between; otherwise, <c>false</c>.
        /// </value>
        [Category("Behavior")]
        public bool ConnectOverGaps
        {
            get { return (bool)this.GetValue(ConnectOverGapsProperty); }
            set { this.SetValue(ConnectOverGapsProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="Brush" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty BrushProperty;

        /// <summary>
        /// Gets or sets the brush with which <see cref="Graph" /> object is drawn.
        /// </summary>
        /// <value>
        /// A brush with which <see cref="Graph" /> object is drawn.
        /// </value>
        [Category("Appearance")]
        public Brush Brush
        {
            get { return (Brush)this.GetValue(BrushProperty); }
            set { this.SetValue(BrushProperty, value); }
        }

        /// <summary>
        /// This callback is shared by Brush and both bar border brushes. Only Brush feeds
        /// CalculatedBrush; the other two just cause a redraw.
        /// </summary>
        private static void BrushProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Graph)d).SetCalculatedBrush();
            ElementInvalidator.PropertyChanged_InvalidateVisual(d, e);
        }

        /// <summary>
        /// Identifies the <seealso cref="NegativeBarBorderBrush" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty NegativeBarBorderBrushProperty;

        /// <summary>
        /// Gets or sets the negative bar border brush.
        /// </summary>
        /// <value>
        /// The negative bar border brush.
        /// </value>
        [Category("Appearance")]
        public Brush NegativeBarBorderBrush
        {
            get { return (Brush)this.GetValue(NegativeBarBorderBrushProperty); }
            set { this.SetValue(NegativeBarBorderBrushProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="PositiveBarBorderBrush" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty PositiveBarBorderBrushProperty;

        /// <summary>
        /// Gets or sets the positive bar border brush.
        /// </summary>
        /// <value>
        /// The positive bar border brush.
        /// </value>
        [Category("Appearance")]
        public Brush PositiveBarBorderBrush
        {
            get { return (Brush)this.GetValue(PositiveBarBorderBrushProperty); }
            set { this.SetValue(PositiveBarBorderBrushProperty, value); }
        }

        #endregion

        #region Rendering type-specific

        /// <summary>
        /// Identifies the <seealso cref="IsFilled" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsFilledProperty;

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Graph" /> should be filled when it is of the type Line.
        /// </summary>
        /// <value>
        /// <c>true</c> if <see cref="Graph" /> is filled when it is of the type Line; otherwise, <c>false</c>.
        /// </value>
        [Category("Appearance")]
        public bool IsFilled
        {
            get { return (bool)this.GetValue(IsFilledProperty); }
            set { this.SetValue(IsFilledProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="Fill" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty FillProperty;

        /// <summary>
        /// Gets or sets a <see cref="Brush" /> that is used to fill-in a <see cref="Graph" /> when it
        /// is of a type Line and <see cref="IsFilled" /> is set to true.
        /// </summary>
        /// <value>
        /// A <see cref="Brush" /> that is used to fill-in a <see cref="Graph" /> when it
        /// is of a type Line and <see cref="IsFilled" /> is set to true.
        /// </value>
        [Category("Appearance")]
        public Brush Fill
        {
            get { return (Brush)this.GetValue(FillProperty); }
            set { this.SetValue(FillProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="PositiveBrush" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty PositiveBrushProperty;

        /// <summary>
        /// Gets or sets a brush that Column graph is drawn with - when data item has positive value.
        /// Brush and NegativeBrush values will be overridden by <see cref="UsePositiveNegativeBrushForColumns" />
        /// property.
        /// </summary>
        /// <value>
        /// A brush that Column graph is drawn with - when data item has positive value.Brush and NegativeBrush values will be
        /// overridden by <see cref="UsePositiveNegativeBrushForColumns" /> property.
        /// </value>
        [Category("Appearance")]
        public Brush PositiveBrush
        {
            get { return (Brush)this.GetValue(PositiveBrushProperty); }
            set { this.SetValue(PositiveBrushProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="NegativeBrush" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty NegativeBrushProperty;

        /// <summary>
        /// Gets or sets a brush that Column graph is drawn with - when data item has negative value.
        /// Brush and PositiveBrush values will be overridden by <see cref="UsePositiveNegativeBrushForColumns" />
        /// property.
        /// </summary>
        /// <value>
        /// A brush that Column graph is drawn with - when data item has negative value.Brush and PositiveBrush values will be overridden by
        /// <see cref="UsePositiveNegativeBrushForColumns" /> property.
        /// </value>
        [Category("Appearance")]
        public Brush NegativeBrush
        {
            get { return (Brush)this.GetValue(NegativeBrushProperty); }
            set { this.SetValue(NegativeBrushProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="UsePositiveNegativeBrushForColumns" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty UsePositiveNegativeBrushForColumnsProperty;

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Graph" /> should use <see cref="PositiveBrush" /> and
        /// <see cref="NegativeBrush" /> for GraphType.Column type bars instead of <see cref="Brush" />.
        /// </summary>
        /// <value>
        /// <c>true</c> if graph should use <see cref="PositiveBrush" /> and <see cref="NegativeBrush" /> for
        /// GraphType.Column type bars instead of <see cref="Brush" />; otherwise, <c>false</c>.
        /// </value>
        [Category("Appearance")]
        public bool UsePositiveNegativeBrushForColumns
        {
            get { return (bool)this.GetValue(UsePositiveNegativeBrushForColumnsProperty); }
            set { this.SetValue(UsePositiveNegativeBrushForColumnsProperty, value); }
        }

        #endregion

        #region Bullets

        /// <summary>
        /// Identifies the <seealso cref="BulletType" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty BulletTypeProperty;

        /// <summary>
        /// Gets or sets the type of a bullet to be displayed for data items of line type graph.
        /// </summary>
        /// <value>
        /// A type of a bullet to be displayed for data items of line type graph.
        /// </value>
        [Category("Bullets")]
        public GraphBulletType BulletType
        {
            get { return (GraphBulletType)this.GetValue(BulletTypeProperty); }
            set { this.SetValue(BulletTypeProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="BulletSize" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty BulletSizeProperty;

        /// <summary>
        /// Gets or sets a size of a bullet to be displayed for data items of line type graph.
        /// </summary>
        /// <value>
        /// A size of a bullet to be displayed for data items of line type graph.
        /// </value>
        [Category("Bullets")]
        public double BulletSize
        {
            get { return (double)this.GetValue(BulletSizeProperty); }
            set { this.SetValue(BulletSizeProperty, value); }
        }       /// <summary>
        /// Identifies the <seealso cref="BulletBrush" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty BulletBrushProperty;

        /// <summary>
        /// Gets or sets a brush with which bullets of this line type graph are drawn.
        /// </summary>
        /// <value>
        /// A brush with which bullets of this line type graph are drawn.
        /// </value>
        [Category("Bullets")]
        public Brush BulletBrush
        {
            get { return (Brush)this.GetValue(BulletBrushProperty); }
            set { this.SetValue(BulletBrushProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="CalculatedBrush" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty CalculatedBrushProperty;

        /// <summary>
        /// Gets the calculated brush for this graph - either <see cref="Brush" /> of the parent <see cref="DataSet" />.
        /// </summary>
        /// <value>
        /// A calculated brush for this graph - either <see cref="Brush" /> of the parent <see cref="DataSet" />.
        /// </value>
        public Brush CalculatedBrush
        {
            get
            {
                return (Brush)this.GetValue(CalculatedBrushProperty);
            }
        }

        private void SetCalculatedBrush()
        {
            // An explicit Brush wins; otherwise the stock chart supplies a brush for the data set.
            // When neither applies, the previously calculated brush stays.
            if (this.Brush != null)
            {
                this.SetValue(CalculatedBrushProperty, this.Brush);
            }
            else if (this.Chart != null && this.Chart.StockChart != null && this.DataSet != null)
            {
                this.SetValue(CalculatedBrushProperty, this.Chart.StockChart.GetDataSetBrush(this.DataSet));
            }
        }

        private Brush GetGraphBrush()
        {
            // The brush is recalculated on every call, so a Brush, chart or data set attached
            // since the last change is reflected.
            SetCalculatedBrush();
            return CalculatedBrush;
        }

        /// <summary>
        /// Identifies the <seealso cref="LineThickness" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LineThicknessProperty;

        /// <summary>
        /// Gets or sets a line thickness of a graph - applies only to Line graph type.
        /// </summary>
        /// <value>
        /// A line thickness of a graph - applies only to Line graph type.
        /// </value>
        [Category("Appearance")]
        public double LineThickness
        {
            get { return (double)this.GetValue(LineThicknessProperty); }
            set { this.SetValue(LineThicknessProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="DashArray" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty DashArrayProperty;

        /// <summary>
        /// Gets or sets a pattern of dashes in graph line for Line graph type.
        /// </summary>
        /// <value>
        /// A pattern of dashes in graph line for Line graph type.
        /// </value>
        [Category("Appearance")]
        public DoubleCollection DashArray
        {
            get { return (DoubleCollection)this.GetValue(DashArrayProperty); }
            set { this.SetValue(DashArrayProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="IsIncludedInMinMaxCalculations" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsIncludedInMinMaxCalculationsProperty;

        /// <summary>
        /// Gets or sets a boolean value indicating whether graph should be included in recalculation of maximums and minimums on the <see cref="ValueAxis" />.
        /// </summary>
        /// <value>
        /// <c>true</c> if <see cref="Graph" /> should be included in recalculation of maximums and minimums on <see cref="ValueAxis" />; otherwise, <c>false</c>.
        /// </value>
        [Category("Behavior")]
        public bool IsIncludedInMinMaxCalculations
        {
            get { return (bool)this.GetValue(IsIncludedInMinMaxCalculationsProperty); }
            set { this.SetValue(IsIncludedInMinMaxCalculationsProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="CursorBrush" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty CursorBrushProperty;

        /// <summary>
        /// Gets or sets the brush with which the cursor will be displayed when <see cref="CurrentDataItem" /> is set or
        /// <see cref="CurrentDateTime" /> is set within the current viewport. Cursor is an ellipse that is placed on the
        /// graph line to indicate current value.
        /// </summary>
        /// <value>
        /// A brush with which the cursor will be displayed when <see cref="CurrentDataItem" /> is set or
        /// <see cref="CurrentDateTime" /> is set within the current viewport.Cursor is an ellipse that is placed on the
        /// graph line to indicate current value.
        /// </value>
        [Category("Appearance")]
        public Brush CursorBrush
        {
            get { return (Brush)this.GetValue(CursorBrushProperty); }
            set { this.SetValue(CursorBrushProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="CursorSize" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty CursorSizeProperty;

        /// <summary>
        /// Gets or sets the size of the cursor ellipse that will be displayed when <see cref="CurrentDataItem" /> is set or
        /// <see cref="CurrentDateTime" /> is set within the current viewport.
        /// </summary>
        /// <value>
        /// Size of the cursor ellipse that will be displayed when <see cref="CurrentDataItem" /> is set or
        /// <see cref="CurrentDateTime" /> is set within the current viewport.
        /// </value>
        [Category("Appearance")]
        public double CursorSize
        {
            get { return (double)this.GetValue(CursorSizeProperty); }
            set { this.SetValue(CursorSizeProperty, value); }
        }

        #endregion

        #region Events

        /// <summary>
        /// Identifies the <seealso cref="ShowDataSetEvents" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowDataSetEventsProperty;

        /// <summary>
        /// Gets or sets a value indicating whether graph should display events defined for the given <see cref="DataSet" />.
        /// Individual graphs of the other dataset in the same chart can have different values of this property.
        /// If you use one of your graphs to display events for the other drawing area on the chart, you can simply change
        /// properties for visible GraphHighlight-type events in this dataset.
        /// </summary>
        /// <value>
        /// <c>true</c> if graph should display events defined for the given <see cref="DataSet" />; otherwise, <c>false</c>.
        /// </value>
        [Category("Behavior")]
        public bool ShowDataSetEvents
        {
            get { return (bool)this.GetValue(ShowDataSetEventsProperty); }
            set { this.SetValue(ShowDataSetEventsProperty, value); }
        }

        private List<EventBullet> GraphHighlightEvents
        {
            get
            {
                List<EventBullet> events = new List<EventBullet>();

                // Events come from both the data set and this graph's own EventBullets. Only
                // GraphHighlight events that have a data item and are in view are taken, and each
                // is tied to this chart and graph before use. The result is sorted by start date.
                foreach (EventBullet evt in this.DataSetEventBullets)
                {
                    if (evt.DataItem != null && evt.BulletType == EventBulletType.GraphHighlight &&
                        evt.IsInView(this.Chart.StartDate, this.Chart.EndDate))
                    {
                        evt.Chart = this.Chart;
                        evt.Graph = this;
                        events.Add(evt);
                    }
                }
                foreach (EventBullet evt in this.EventBullets)
                {
                    if (evt.DataItem != null && evt.BulletType == EventBulletType.GraphHighlight && evt.IsInView(this.Chart.StartDate, this.Chart.EndDate))
                    {
                        evt.Chart = this.Chart;
                        evt.Graph = this;
                        events.Add(evt);
                    }
                }

                return events.OrderBy(f => f.DataItem.Date).ToList();
            }
        }
        #endregion

        #region Rendering

        /// <summary>
        /// Gets a value indicating whether the <see cref="Graph" /> object will use an alternate BaseValue for all of
        /// its calculations.
        /// </summary>
        /// <value>
        /// <c>true</c> if the <see cref="Graph" /> is part of a compare group and should follow the BaseValue of that
        /// compare group; otherwise, <c>false</c>.
        /// </value>
        public bool IsCompareGraph { get; internal set; }

        /// <summary>
        /// Called when rendering is needed.
        /// </summary>
        /// <param name="drawingContext">An object that is used to draw this graph.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            RenderGraph(drawingContext);
        }

        /// <summary>
        /// Renders this graph.
        /// </summary>
        /// <param name="drawingContext">An object that is used to draw this graph.</param>
        protected void RenderGraph(object drawingContext)
        {
            // The data set is resolved on every render, so a DataSetID or MainDataSet that changed
            // after the graph was attached is picked up before drawing.
            this.SetDataSet();
            if (this.DataSet != null)
            {
                // The date-time axis is invalidated on every render of this graph.
                this.Chart.DateTimeAxis.InvalidateEverything();
                GetGraphBrush();

                // Graph types not listed fall to the default case and are drawn as lines.
                switch (GraphType)
                {
                    case Stock.GraphType.Line:
                    case Stock.GraphType.Step:
                    case Stock.GraphType.StepNoRisers:
                    default:
                        {
                            RenderLineGraph(drawingContext, GraphType);
                            break;
                        }
                    case Stock.GraphType.Column:
                        {
                            RenderColumnGraph(drawingContext);
                            break;
                        }
                    case Stock.GraphType.Candlestick:
                    case Stock.GraphType.Ohlc:
                        {
                            RenderOhlcGraph(drawingContext, GraphType);
                            break;
                        }
                }
            }
            // Marking the visible items stale after every render means the next read of
            // VisibleDataItems rebuilds them against the StartDate, EndDate and grouping interval
            // current at that time. This also runs when no data set is present.
            this._visibleDataItemsInvalid = true;
        }

        private PathGeometry _graphFillVisual;

        internal PathGeometry GetGraphFillVisual()
        {
            return _graphFillVisual;
        }

        private void RenderLineGraph(object drawingContext, GraphType graphType)
        {
            GeometryGroup bullets = new GeometryGroup();

            PathGeometry graphVisual = new PathGeometry();
            PathFigure graphFigure = new PathFigure();
            graphFigure.IsClosed = false;
            graphVisual.Figures.Add(graphFigure);

            _graphFillVisual = new PathGeometry();
            PathFigure fillFigure = new PathFigure();
            fillFigure.IsClosed = false;
            _graphFillVisual.Figures.Add(fillFigure);

            Point startPoint = this.Chart.GetGraphStartPoint(this);
            Point previousPoint = startPoint;

            Point currentPoint = previousPoint;
            Point nextPoint;

            AggregateDataSet activeDataSet = this.ActiveDataSet;

            // This caches coordinates per item. Each pass computes the point of the following item
            // as nextPoint, and the cache lets the next pass reuse it as currentPoint. Points with
            // a NaN coordinate are not cached.
            Dictionary<AggregateDataItem, Point> points = new Dictionary<AggregateDataItem, Point>();

            Brush graphBrush = GetGraphBrush();

            DoubleCollection graphDashArray = this.DashArray;

            Brush fillBrush = Fill;
            // A non-null Fill is used whether or not IsFilled is set; IsFilled only matters when
            // Fill is null. In that case, a clone of the graph brush at half its opacity fills the
            // area. The clone keeps the opacity change off the brush used for the line.
            if (IsFilled && Fill == null)
            {
                fillBrush = graphBrush.Clone();
                fillBrush.Opacity = graphBrush.Opacity / 2;
            }

            if (activeDataSet != null)
            {
                int firstIndex = -1;
                if (VisibleDataItems.Count > 0)
                {
                    // firstIndex is the position of the first visible item in the whole active
                    // data set, so i + firstIndex indexes that set. It stays -1 when nothing is
                    // visible.
                    firstIndex = activeDataSet.Items.IndexOf(VisibleDataItems[0]);
                }

                // When there are more than twice as many visible items as plot pixels across, only
                // every skip-th item is drawn. Skip is the item count divided by the whole-pixel
                // width. For 3000 items on a 1000-pixel plot, skip is 3; with 1500 items, every
                // item is drawn.
                int skip = 1;
                if (AutoSkipValues)
                {
                    if (VisibleDataItems.Count > this.Chart.PlotAreaInnerSize.Width * 2)
                    {
                        skip = VisibleDataItems.Count / (int)this.Chart.PlotAreaInnerSize.Width;
                    }
                }

                for (int i = 0; i < VisibleDataItems.Count; i = i + skip)
                {
                    AggregateDataItem item = VisibleDataItems[i];
                    // nextItem is skip items ahead, matching the stride of the loop.
                    AggregateDataItem nextItem = (i < VisibleDataItems.Count - skip) ? VisibleDataItems[i + skip] : null;

                    if (points.ContainsKey(item))
                    {
                        currentPoint = points[item];
                    }
                    else
                    {
                        // The index hint i + firstIndex is passed only for the main data set;
                        // points of other sets get a null index.
                        currentPoint = this.Chart.GetValueCoordinates(this, item.Date,
                            this.DataSet == this.Chart.StockChart.MainDataSet ? (i + firstIndex) : (int?)null,
                            AdjustValue(item.GetValue(DataField, PeriodValue)));
                        // A point with a NaN coordinate is neither cached nor drawn, and it leaves
                        // previousPoint unchanged.
                        if (!double.IsNaN(currentPoint.X) && !double.IsNaN(currentPoint.Y))
                        {
                            points.Add(item, currentPoint);
                            // previousPoint tracks the last valid point computed, and after the
                            // loop it closes the fill down to the baseline.
                            previousPoint = currentPoint;
                        }
                    }
                    if (nextItem != null)
                    {
                        if (points.ContainsKey(nextItem))
                        {
                            nextPoint = points[nextItem];
                        }
                        else
                        {
                            nextPoint = this.Chart.GetValueCoordinates(this, nextItem.Date,
                                this.DataSet == this.Chart.StockChart.MainDataSet ? (i + skip + firstIndex) : (int?)null,
                                AdjustValue(nextItem.GetValue(DataField, PeriodValue)));
                            if (!double.IsNaN(nextPoint.X) && !double.IsNaN(nextPoint.Y))
                            {
                                points.Add(nextItem, nextPoint);
                                previousPoint = nextPoint;
                            }
                        }
                    }
                    else
                    {
                        // After the last drawn item there is no next item, so a point one
                        // StepWidth to the right at the same height is used, giving the final step
                        // its full width.
                        nextPoint = new Point(currentPoint.X + this.Chart.StepWidth, currentPoint.Y);
                    }
                    if (!double.IsNaN(currentPoint.X) && !double.IsNaN(currentPoint.Y))
                    {
                        // nextPeriodDate is the date the following period would have. A next
                        // visible item with a different date marks a gap.
                        DateTime nextPeriodDate = this.ActiveDataSet.GetNextPeriodDate(item.Date);

                        if (this.BulletType != GraphBulletType.None)
                        {
                            bullets.Children.Add(GetBulletGeometry(currentPoint, this.BulletType, this.BulletSize));
                        }

                        // The line figure starts at the first item's point, and later items extend
                        // it with segments.
                        if (i == 0)
                        {
                            graphFigure.StartPoint = currentPoint;
                        }

                        switch (graphType)
                        {
                            case Stock.GraphType.Line:
                                GeometryHelper.AddLineSegment(graphVisual, currentPoint, true);
                                break;
                            case Stock.GraphType.Step:
                            case Stock.GraphType.StepNoRisers:
                                {
                                    // Steps run horizontally from the current point. With
                                    // ConnectOverGaps they run to half a step before the next
                                    // point; otherwise they end half a step past the current one.
                                    // With StepWidth 10, current X 100 and next X 140, that is 135
                                    // or 105.
                                    double nextXPosition;
                                    if (this.ConnectOverGaps)
                                        nextXPosition = nextPoint.X - this.Chart.StepWidth / 2;
                                    else
                                        nextXPosition = currentPoint.X + this.Chart.StepWidth / 2;
                                    GeometryHelper.AddLineSegment(graphVisual, new Point(nextXPosition, currentPoint.Y), true);
                                    // The vertical riser to the next value is added when the next
                                    // item is the next period, when gaps are connected, or when
                                    // the chart is equally spaced. Its flag is true only for Step,
                                    // so StepNoRisers adds the riser with the flag off.
                                    if ((nextItem != null && nextItem.Date == nextPeriodDate) ||
                                        this.ConnectOverGaps || this.Chart.StockChart.IsEquallySpaced)
                                    {
                                        GeometryHelper.AddLineSegment(graphVisual, new Point(nextXPosition, nextPoint.Y), graphType == Stock.GraphType.Step);
                                    }
                                    break;
                                }
                            default:
                                GeometryHelper.AddLineSegment(graphVisual, currentPoint, true);
                                break;
                        }
                        // Across a gap in a chart that is not equally spaced, with ConnectOverGaps
                        // off, a segment with the flag off moves on to the next point. For step
                        // types it moves to half a step before that point, so the next item
                        // continues from there.
                        if (!this.Chart.StockChart.IsEquallySpaced && i + skip < VisibleDataItems.Count &&
                            nextPeriodDate != VisibleDataItems[i + skip].Date && !this.ConnectOverGaps)
                        {
                            Point pt = new Point(nextPoint.X, nextPoint.Y);
                            if (graphType == Stock.GraphType.Step || graphType == Stock.GraphType.StepNoRisers)
                            {
                                pt.X = nextPoint.X - this.Chart.StepWidth / 2;
                            }
                            GeometryHelper.AddLineSegment(graphVisual, pt, false);
                        }

                        if (fillBrush != null)
                        {
                            // The fill figure is opened at the first valid point. It starts on the
                            // GetGraphStartPoint baseline below the point (half a step left for
                            // step types) and rises to the point, so the filled area lies between
                            // the line and the baseline.
                            if (fillFigure.Segments.Count > 0)
                            {
                                switch (graphType)
                                {
                                    case Stock.GraphType.Line:
                                        {
                                            GeometryHelper.AddLineSegment(_graphFillVisual, currentPoint, true);
                                            break;
                                        }
                                    case Stock.GraphType.Step:
                                    case Stock.GraphType.StepNoRisers:
                                        {
                                            double nextXPosition;
                                            if (this.ConnectOverGaps)
                                                nextXPosition = nextPoint.X - this.Chart.StepWidth / 2;
                                            else
                                                nextXPosition = currentPoint.X + this.Chart.StepWidth / 2;
                                            GeometryHelper.AddLineSegment(_graphFillVisual, new Point(nextXPosition, currentPoint.Y), true);
                                            if ((nextItem != null && nextItem.Date == nextPeriodDate) ||
                                                this.ConnectOverGaps || this.Chart.StockChart.IsEquallySpaced)
                                            {
                                                GeometryHelper.AddLineSegment(_graphFillVisual, new Point(nextXPosition, nextPoint.Y), true);
                                            }
                                            break;
                                        }
                                    default:
                                        {
                                            GeometryHelper.AddLineSegment(_graphFillVisual, currentPoint, true);
                                            break;
                                        }
                                }
                            }
                            else
                            {
                                Point newStartPoint = this.Chart.GetGraphStartPoint(this);
                                switch (graphType)
                                {
                                    case Stock.GraphType.Step:
                                    case Stock.GraphType.StepNoRisers:
                                        {
                                            newStartPoint.X = currentPoint.X - this.Chart.StepWidth / 2;
                                            break;
                                        }
                                    default:
                                        {
                                            newStartPoint.X = currentPoint.X;
                                            break;
                                        }
                                }
                                fillFigure.StartPoint = newStartPoint;
                                switch (graphType)
                                {
                                    case Stock.GraphType.Step:
                                    case Stock.GraphType.StepNoRisers:
                                        {
                                            GeometryHelper.AddLineSegment(_graphFillVisual, new Point(currentPoint.X - this.Chart.StepWidth / 2, currentPoint.Y), true);
                                            double nextXPosition;
                                            if (this.ConnectOverGaps)
                                                nextXPosition = nextPoint.X - this.Chart.StepWidth / 2;
                                            else
                                                nextXPosition = currentPoint.X + this.Chart.StepWidth / 2;
                                            GeometryHelper.AddLineSegment(_graphFillVisual, new Point(nextXPosition, currentPoint.Y), true);
                                            if ((nextItem != null && nextItem.Date == nextPeriodDate) ||
                                                this.ConnectOverGaps || this.Chart.StockChart.IsEquallySpaced)
                                            {
                                                GeometryHelper.AddLineSegment(_graphFillVisual, new Point(nextXPosition, nextPoint.Y), true);
                                            }
                                            break;
                                        }
                                    default:
                                        {
                                            GeometryHelper.AddLineSegment(_graphFillVisual, currentPoint, true);
                                            break;
                                        }
                                }
                            }
                            // At a gap, the current fill figure is dropped to the GetGraphEndPoint
                            // baseline and a new figure is begun, so the gap stays unfilled.
                            // Because the new figure has no segments, the next valid point opens
                            // it again from the baseline. currentPoint is changed here only after
                            // its last use for this item.
                            if (!this.Chart.StockChart.IsEquallySpaced && i + skip < VisibleDataItems.Count &&
                                nextPeriodDate != VisibleDataItems[i + skip].Date && !this.ConnectOverGaps &&
                                fillFigure.Segments.Count > 0)
                            {
                                Point graphEndPoint = this.Chart.GetGraphEndPoint(this);
                                currentPoint.Y = graphEndPoint.Y;
                                if (graphType == Stock.GraphType.Step || graphType == Stock.GraphType.StepNoRisers)
                                {
                                    currentPoint.X += this.Chart.StepWidth / 2;
                                }
                                GeometryHelper.AddLineSegment(_graphFillVisual, currentPoint, true);
                                fillFigure = new PathFigure();
                                fillFigure.IsClosed = false;
                                _graphFillVisual.Figures.Add(fillFigure);
                            }
                        }
                    }
                }
            }

            // The last fill figure is closed by dropping from the last valid point to the
            // baseline. For step types this drop is half a step further right, matching the width
            // of the final step.
            if (fillBrush != null)
            {
                Point graphEndPoint = this.Chart.GetGraphEndPoint(this);
                previousPoint.Y = graphEndPoint.Y;
                if (graphType == Stock.GraphType.Step || graphType == Stock.GraphType.StepNoRisers)
                {
                    previousPoint.X += this.Chart.StepWidth / 2;
                }
                GeometryHelper.AddLineSegment(_graphFillVisual, previousPoint, true);
            }

            // Everything below is clipped to the inner plot area, which hides what was drawn for
            // the items kept outside the date range. The Pop at the end of this method must stay
            // paired with this push.
            DrawingHelper.PushClip(drawingContext, new RectangleGeometry()
            {
                Rect = new Rect()
                {
                    X = 0,
                    Y = 0,
                    Width = this.Chart.PlotAreaInnerSize.Width,
                    Height = this.Chart.PlotAreaInnerSize.Height
                }
            });

            if (fillBrush != null)
            {
                // The fill is cloned before the previous graph's figures are added, because
                // GetGraphFillVisual hands out _graphFillVisual itself, which holds only this
                // graph's figures. With PathGeometry's default EvenOdd fill rule, areas covered by
                // both fills cancel out, leaving only the band between the two graphs painted.
                PathGeometry finalGeometry = _graphFillVisual.Clone();
                PathGeometry previousGeometry = this.Chart.GetPreviousGraphFillVisual(this);
                if (previousGeometry != null)
                {
                    foreach (PathFigure figure in previousGeometry.Figures)
                    {
                        PathFigure newFigure = figure.Clone();
                        finalGeometry.Figures.Add(newFigure);
                    }
                }

                DrawingHelper.DrawGeometry(drawingContext, fillBrush, null,
                    0, null, finalGeometry);
            }

            DrawingHelper.DrawGeometry(drawingContext, null, graphBrush, this.LineThickness,
                graphDashArray, graphVisual);

            RenderBullets(drawingContext, bullets);

            List<EventBullet> events = GraphHighlightEvents;
            foreach (EventBullet evt in events)
            {
                // An event band spans from its start date to its end date, both mapped through
                // GetGroupingDateTime and clamped to the plot width. Bands narrower than 6 pixels
                // are widened to 6 and shifted 3 pixels left. For example, a band from 100 to 102
                // becomes one from 97 to 103.
                double from = Math.Max(0, this.Chart.GetValueCoordinates(this,
                                            evt.DataItem.Date.Value.GetGroupingDateTime(this.Chart.GroupingInterval), 0).X);
                double to = Math.Min(this.Chart.PlotAreaInnerSize.Width,
                            this.Chart.GetValueCoordinates(this,
                                            evt.DataItem.ToDate.Value.GetGroupingDateTime(this.Chart.GroupingInterval), 0).X);
                // Bands lying wholly outside the plot are skipped.
                if (from < this.Chart.PlotAreaInnerSize.Width && to > 0)
                {
                    RectangleGeometry band = new RectangleGeometry()
                    {
                        Rect = new Rect(to - from > 6 ? from : from - 3, 0, Math.Max(to - from, 6), this.Chart.PlotAreaInnerSize.Height)
                    };

                    // The fill and the line are drawn again in the event's brushes, with the band
                    // rectangle passed as a second geometry.
                    DrawingHelper.DrawGeometry(drawingContext, evt.CalculatedFill, null, evt.CalculatedStrokeThickness,
                        evt.CalculatedStrokeDashArray, _graphFillVisual, band);
                    DrawingHelper.DrawGeometry(drawingContext, null, evt.CalculatedStroke, evt.CalculatedStrokeThickness,
                        evt.CalculatedStrokeDashArray, graphVisual, band);
                }
            }

            DrawingHelper.Pop(drawingContext);
        }

        /// <summary>
        /// The method returns null for None and for any bullet type not handled below.
        /// </summary>
        private Geometry GetBulletGeometry(Point position, GraphBulletType type, double size)
        {
            Geometry geometry = null;

            if (type != GraphBulletType.None)
            {
                switch (type)
                {
                    case GraphBulletType.Round:
                    case GraphBulletType.RoundOutlined:
                    case GraphBulletType.RoundOutline:
                        {
                            EllipseGeometry bullet = new EllipseGeometry()
                            {
                                Center = position,
                                RadiusX = size / 2,
                                RadiusY = size / 2
                            };
                            geometry = bullet;
                            break;
                        }
                    case GraphBulletType.Square:
                    case GraphBulletType.SquareOutlined:
                    case GraphBulletType.SquareOutline:
                        {
                            RectangleGeometry bullet = new RectangleGeometry()
                            {
                                Rect = new Rect()
                                {
                                    X = position.X - size / 2,
                                    Y = position.Y - size / 2,
                                    Width = size,
                                    Height = size
                                }
                            };
                            geometry = bullet;
                            break;
                        }
                }
            }

            return geometry;
        }

        private void RenderBullets(object drawingContext, GeometryGroup bullets)
        {
            if (this.BulletType != GraphBulletType.None)
            {
                // BulletBrush falls back to the graph brush, and bullets are drawn with
                // LineThickness.
                Brush bulletBrush = BulletBrush ?? GetGraphBrush();
                double bulletSize = BulletSize;

                Brush bulletFillBrush = null;
                Brush bulletBorderBrush = null;
                switch (this.BulletType)
                {
                    case GraphBulletType.SquareOutlined:
                    case GraphBulletType.RoundOutlined:
                        {
                            bulletFillBrush = bulletBrush;
                            bulletBorderBrush = this.Chart.PlotAreaBackground;
                            break;
                        }
                    case GraphBulletType.SquareOutline:
                    case GraphBulletType.RoundOutline:
                        {
                            bulletFillBrush = this.Chart.PlotAreaBackground;
                            bulletBorderBrush = bulletBrush;
                            break;
                        }
                    default:
                        {
                            bulletFillBrush = bulletBrush;
                            bulletBorderBrush = null;
                            break;
                        }
                }

                foreach (Geometry geom in bullets.Children)
                {
                    DrawingHelper.DrawGeometry(drawingContext, bulletFillBrush, bulletBorderBrush,
                        this.LineThickness, null, geom);
                }
            }
        }

        private void RenderColumnGraph(object drawingContext)
        {
            AggregateDataSet activeDataSet = this.ActiveDataSet;
            if (activeDataSet != null)
            {
                // Half of the chart's column width lies on each side of the item's X.
                double halfColumnWidth = this.Chart.ColumnWidth / 2;

                Brush graphBrush = GetGraphBrush();

                DoubleCollection graphDashArray = this.DashArray;

                // Columns are filled with Fill when it is set, and with the graph brush otherwise.
                Brush fillBrush = Fill != null ? Fill : graphBrush;

                DrawingHelper.PushClip(drawingContext, new RectangleGeometry()
                {
                    Rect = new Rect()
                    {
                        X = 0,
                        Y = 0,
                        Width = this.Chart.PlotAreaInnerSize.Width,
                        Height = this.Chart.PlotAreaInnerSize.Height
                    }
                });

                int firstIndex = -1;
                if (VisibleDataItems.Count > 0)
                {
                    firstIndex = activeDataSet.Items.IndexOf(VisibleDataItems[0]);
                }

                List<EventBullet> events = GraphHighlightEvents;
                Point startPoint = this.Chart.GetGraphStartPoint(this);
                bool isStacked = this.Chart.IsGraphStacked(this);

                for (int i = 0; i < VisibleDataItems.Count; i++)
                {
                    AggregateDataItem item = VisibleDataItems[i];
                    double value = AdjustValue(item.GetValue(this.DataField, PeriodValue));
                    Point coordinate = this.Chart.GetValueCoordinates(this, item.Date,
                        this.DataSet == this.Chart.StockChart.MainDataSet ? (i + firstIndex) : (int?)null, value);
                    // The sign of the value picks the brush, with zero counting as positive. The
                    // chosen brush replaces both fill and border.
                    if (UsePositiveNegativeBrushForColumns)
                    {
                        if (value < 0)
                        {
                            graphBrush = fillBrush = NegativeBrush;
                        }
                        else
                        {
                            graphBrush = fillBrush = PositiveBrush;
                        }
                    }
                    // Columns rise from the baseline, or, when the chart reports this graph as
                    // stacked, from the previous graph's value at the same date.
                    double yLevel = startPoint.Y;
                    if (isStacked)
                    {
                        yLevel = this.Chart.GetPreviousGraphValueYCoordinate(this, item.Date);
                    }
                    RectangleGeometry geometry = new RectangleGeometry()
                    {
                        Rect = GeometryHelper.GetRect(new Point(coordinate.X - halfColumnWidth, yLevel),
                                                      new Point(coordinate.X + halfColumnWidth, coordinate.Y))
                    };

                    DrawingHelper.DrawGeometry(drawingContext, fillBrush, graphBrush, this.LineThickness,
                        graphDashArray, geometry);

                    foreach (EventBullet evt in events)
                    {
                        // Columns inside an event's date range, both ends included, are drawn
                        // again in the event's brushes.
                        if (item.Date >= evt.DataItem.Date.Value && item.Date <= evt.DataItem.ToDate.Value)
                        {
                            DrawingHelper.DrawGeometry(drawingContext, evt.CalculatedFill, evt.CalculatedStroke,
                                evt.CalculatedStrokeThickness, evt.CalculatedStrokeDashArray, geometry);
                        }
                    }
                }

                DrawingHelper.Pop(drawingContext);
            }
        }

        private void RenderOhlcGraph(object drawingContext, GraphType graphType)
        {
            AggregateDataSet activeDataSet = this.ActiveDataSet;

            double halfColumnWidth = this.Chart.ColumnWidth / 2;
            // Candle bodies and OHLC ticks are capped at 25 pixels on each side of the item's X,
            // so at most 50 pixels across, however wide the chart's columns get.
            if (halfColumnWidth > 25)
            {
                halfColumnWidth = 25;
            }

            if (activeDataSet != null)
            {
                DrawingHelper.PushClip(drawingContext, new RectangleGeometry()
                {
                    Rect = new Rect()
                    {
                        X = 0,
                        Y = 0,
                        Width = this.Chart.PlotAreaInnerSize.Width,
                        Height = this.Chart.PlotAreaInnerSize.Height
                    }
                });

                int firstIndex = -1;
                if (VisibleDataItems.Count > 0)
                {
                    firstIndex = activeDataSet.Items.IndexOf(VisibleDataItems[0]);
                }

                List<EventBullet> events = GraphHighlightEvents;

                for (int i = 0; i < VisibleDataItems.Count; i++)
                {
                    AggregateDataItem item = VisibleDataItems[i];
                    double openValue = AdjustValue(item.GetValue(DataItemField.Open, PeriodValue));
                    double closeValue = AdjustValue(item.GetValue(DataItemField.Close, PeriodValue));
                    double highValue = AdjustValue(item.GetValue(DataItemField.High, PeriodValue));
                    double lowValue = AdjustValue(item.GetValue(DataItemField.Low, PeriodValue));

                    // The X position and the Y of the open come from one call; close, high and low
                    // only need their Y.
                    Point center = this.Chart.GetValueCoordinates(this, item.Date,
                        this.DataSet == this.Chart.StockChart.MainDataSet ? (i + firstIndex) : (int?)null, openValue);
                    Point closePoint = new Point(center.X, this.Chart.GetValueYCoordinate(this, closeValue));
                    Point highPoint = new Point(center.X, this.Chart.GetValueYCoordinate(this, highValue));
                    Point lowPoint = new Point(center.X, this.Chart.GetValueYCoordinate(this, lowValue));

                    // A bar is negative only when open is above close; equal open and close counts
                    // as positive.
                    Brush fillBrush = (openValue > closeValue) ? this.NegativeBrush : this.PositiveBrush;
                    Brush borderBrush = null;
                    if (graphType == Stock.GraphType.Candlestick)
                    {
                        borderBrush = (openValue > closeValue)
                                          ? this.NegativeBarBorderBrush
                                          : this.PositiveBarBorderBrush;
                    }
                    // The border brush falls back in order: for candlesticks, the positive or
                    // negative bar border brush, then Brush, then the fill brush. OHLC bars skip
                    // the first step.
                    borderBrush = borderBrush ?? this.Brush;
                    borderBrush = borderBrush ?? fillBrush;
                    DoubleCollection lineDashArray = this.DashArray;

                    // The high-low line is drawn first, so a candle body drawn after it covers the
                    // part inside the body.
                    DrawingHelper.DrawLine(drawingContext, borderBrush,
                        this.LineThickness, lineDashArray, highPoint, lowPoint);

                    // The body spans from the open Y to the close Y, whichever of the two is
                    // higher.
                    RectangleGeometry geometry = new RectangleGeometry()
                    {
                        Rect = GeometryHelper.GetRect(new Point(center.X - halfColumnWidth, center.Y),
                            new Point(closePoint.X + halfColumnWidth, closePoint.Y))
                    };

                    if (graphType == Stock.GraphType.Candlestick)
                    {
                        DrawingHelper.DrawGeometry(drawingContext, fillBrush, borderBrush, this.LineThickness,
                            lineDashArray, geometry);
                    }
                    else
                    {
                        // OHLC bars mark the open with a tick to the left and the close with a
                        // tick to the right.
                        DrawingHelper.DrawLine(drawingContext, fillBrush,
                            this.LineThickness, lineDashArray, new Point(center.X - halfColumnWidth, center.Y), center);

                        DrawingHelper.DrawLine(drawingContext, fillBrush,
                            this.LineThickness, lineDashArray, closePoint, new Point(closePoint.X + halfColumnWidth, closePoint.Y));
                    }

                    foreach (EventBullet evt in events)
                    {
                        // Event highlighting applies to items whose date lies within the event's
                        // Date and ToDate, both ends included. The same shapes are drawn again in
                        // the event's brushes.
                        if (item.Date >= evt.DataItem.Date.Value && item.Date <= evt.DataItem.ToDate.Value)
                        {
                            DrawingHelper.DrawLine(drawingContext, evt.CalculatedStroke, evt.CalculatedStrokeThickness,
                                evt.CalculatedStrokeDashArray, highPoint, lowPoint);

                            if (graphType == Stock.GraphType.Candlestick)
                            {
                                DrawingHelper.DrawGeometry(drawingContext, evt.CalculatedFill, evt.CalculatedStroke,
                                    evt.CalculatedStrokeThickness, evt.CalculatedStrokeDashArray, geometry);
                            }
                            else
                            {
                                DrawingHelper.DrawLine(drawingContext, evt.CalculatedStroke, evt.CalculatedStrokeThickness,
                                    evt.CalculatedStrokeDashArray, new Point(center.X - halfColumnWidth, center.Y), center);

                                DrawingHelper.DrawLine(drawingContext, evt.CalculatedStroke, evt.CalculatedStrokeThickness,
                                    evt.CalculatedStrokeDashArray, closePoint, new Point(closePoint.X + halfColumnWidth, closePoint.Y));
                            }
                        }
                    }
                }

                DrawingHelper.Pop(drawingContext);
            }
        }

        private Ellipse _cursor;

        private void RenderCursor()
        {
            if (this.Chart != null && this.Chart.ChartCanvas != null)
            {
                // The cursor is removed when there is no current item or when the graph is Hidden
                // or Collapsed.
                if (CurrentDataItem != null && this.Visibility == Visibility.Visible)
                {
                    // The cursor ellipse is created once and reused. Its ZIndex keeps it above
                    // canvas children that have a lower one.
                    if (_cursor == null)
                    {
                        _cursor = new Ellipse();
                    }
                    _cursor.Fill = CursorBrush ?? GetGraphBrush();
                    _cursor.Width = CursorSize;
                    _cursor.Height = _cursor.Width;
                    _cursor.SetValue(Panel.ZIndexProperty, 31767);
                    Point graphPoint = this.Chart.GetValueCoordinates(this, this.CurrentDataItem.Date, AdjustValue(this.CurrentDataItem.GetValue(this.DataField, PeriodValue)));

                    // An infinite or NaN position leaves an ellipse already on the canvas where it
                    // was, and an ellipse not yet on the canvas is not added.
                    if (!double.IsInfinity(graphPoint.X) && !double.IsInfinity(graphPoint.Y) &&
                        !double.IsNaN(graphPoint.X) && !double.IsNaN(graphPoint.Y))
                    {
                        // Left and Top are offset by half the size so that the ellipse is centred
                        // on the value.
                        _cursor.SetValue(Canvas.LeftProperty, graphPoint.X - CursorSize / 2);
                        _cursor.SetValue(Canvas.TopProperty, graphPoint.Y - CursorSize / 2);

                        if (!this.Chart.ChartCanvas.Children.Contains(_cursor))
                        {
                            this.Chart.ChartCanvas.Children.Add(_cursor);
                        }
                    }
                }
                else
                {
                    if (_cursor != null && this.Chart.ChartCanvas.Children.Contains(_cursor))
                    {
                        this.Chart.ChartCanvas.Children.Remove(_cursor);
                    }
                }
            }
        }

        #endregion

        #region General

        internal void InvalidateVisibleDataItems()
        {
            this._visibleDataItemsInvalid = true;
        }

        internal void InvalidateEverything()
        {
            this._visibleDataItemsInvalid = true;
            // InvalidateEverything also schedules a redraw, whereas InvalidateVisibleDataItems
            // only marks the list stale for the next read.
            base.InvalidateVisual();
        }

        #endregion

        #region Current data item
        /// <summary>
        /// Gets or sets <see cref="DateTime" /> for which the <see cref="CurrentDataItem" /> will be searched for. When <see cref="CurrentDataItem" />
        /// is set, cursor will be drawn on the graph.
        /// </summary>
        /// <value>
        /// <see cref="DateTime" /> for which the <see cref="CurrentDataItem" /> will be searched for.
        /// </value>
        public DateTime? CurrentDateTime
        {
            get { return (DateTime?)this.GetValue(CurrentDateTimeProperty); }
            set { this.SetValue(CurrentDateTimeProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="CurrentDateTime" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty CurrentDateTimeProperty;

        private static void CurrentDateTimeProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph graph = (Graph)d;
            DateTime? newDate = (DateTime?)e.NewValue;
            // Only dates from the grouped start date through EndDate select an item; any other
            // date, or null, or a graph without an active data set, clears CurrentDataItem. The
            // date is passed through GetGroupingDateTime for the current interval and must then
            // equal an item's date exactly.
            if (newDate.HasValue && graph.ActiveDataSet != null && newDate >= (graph.Chart.StartDate.GetGroupingDateTime(graph.Chart.GroupingInterval)) &&
                newDate <= graph.Chart.EndDate)
            {
                graph.CurrentDataItem = graph.ActiveDataSet.Items.FirstOrDefault(f => f.Date == newDate.Value.GetGroupingDateTime(graph.Chart.GroupingInterval));
            }
            else
            {
                graph.CurrentDataItem = null;
            }
        }

        /// <summary>
        /// Gets or sets the current data item of this graph. Is is set to null by default.
        /// When <see cref="CurrentDataItem" /> is set, cursor will be drawn on the graph.
        /// </summary>
        /// <value>
        /// A <see cref="AggregateDataItem" /> object that is part of the current <see cref="DataSet" />, or
        /// null if the current data item is undefined.
        /// </value>
        public AggregateDataItem CurrentDataItem
        {
            get { return (AggregateDataItem)this.GetValue(CurrentDataItemProperty); }
            set { this.SetValue(CurrentDataItemProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="CurrentDataItem" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty CurrentDataItemProperty;

        /// <summary>
        /// Every change of CurrentDataItem, including a change to null, places, adds or removes the
        /// cursor.
        /// </summary>
        private static void CurrentDataItemProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Graph)d).RenderCursor();
        }

        /// <summary>
        /// Gets the value of this <see cref="Graph" /> on the given <see cref="DateTime" />.
        /// </summary>
        /// <param name="date">A <see cref="DateTime" /> for which the value is looked for.</param>
        /// <returns>A value of the current <see cref="Graph" /> on given <see cref="DateTime" />, taken from
        /// <see cref="DataField" /> and <see cref="Graph.PeriodValue" />, or <see cref="double.NaN" /> if there is no
        /// data item at that date.</returns>
        public double GetValueAtDate(DateTime date)
        {
            double value = double.NaN;
            if (this.DataSet != null)
            {
                // Items of the current grouping interval are matched by exact date. The value is
                // returned without AdjustValue, so it is never a percent change. The result is NaN
                // when there is no data set or no item at that date.
                AggregateDataItem item = this.DataSet.AggregateData[this.Chart.GroupingInterval].Items.FirstOrDefault(f=>f.Date==date);
                if (item != null)
                {
                    value = item.GetValue(this.DataField, this.PeriodValue);
                }
            }
            return value;
        }
        #endregion

        #region Legend

        /// <summary>
        /// Identifies the <seealso cref="LegendItemType" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LegendItemTypeProperty;

        /// <summary>
        /// Gets or sets the type of legend to be displayed for graph in situations when current date/time of the chart is not set
        /// or is not within the current range.
        /// </summary>
        /// <value>
        /// A legend type. Default value is <see cref="AlvaTro.Windows.Stock.Primitives.LegendItemType.Value" />
        /// </value>
        [Category("Legend")]
        public LegendItemType LegendItemType
        {
            get { return (LegendItemType)this.GetValue(LegendItemTypeProperty); }
            set { this.SetValue(LegendItemTypeProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="LegendPeriodItemType" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LegendPeriodItemTypeProperty;

        /// <summary>
        /// Gets or sets the type of legend to be displayed for graph in situations when current date/time of the chart is
        /// set to a period that is displayed on the chart but is not an exact value.
        /// </summary>
        /// <value>
        /// A legend type. Default value is <see cref="AlvaTro.Windows.Stock.Primitives.LegendItemType.OpenClose" />
        /// </value>
        [Category("Legend")]
        public LegendItemType LegendPeriodItemType
        {
            get { return (LegendItemType)this.GetValue(LegendPeriodItemTypeProperty); }
            set { this.SetValue(LegendPeriodItemTypeProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="LegendValueFormatString" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LegendValueFormatStringProperty;

        /// <summary>
        /// Gets or sets a format string for legends. If <see cref="LegendPeriodValueFormatString" /> is set, it will be used instead. It controls the format of
        /// numbers to be shown in a legend in situations when current date/time of the chart is not set
        /// or is not within the current range.
        /// </summary>
        /// <value>
        /// A legend format. Default value is "0.##"
        /// </value>
        [Category("Legend")]
        public string LegendValueFormatString
        {
            get { return (string)this.GetValue(LegendValueFormatStringProperty); }
            set { this.SetValue(LegendValueFormatStringProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="LegendPeriodValueFormatString" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LegendPeriodValueFormatStringProperty;

        /// <summary>
        /// Gets or sets a format string for periods in legends.  It controls the format of
        /// numbers to be shown in a legend in situations when current date/time of the chart is
        /// set to a period that is displayed on the chart but is not an exact value.
        /// </summary>
        /// <value>
        /// The legend period value format string.
        /// </value>
        [Category("Legend")]
        public string LegendPeriodValueFormatString
        {
            get { return (string)this.GetValue(LegendPeriodValueFormatStringProperty); }
            set { this.SetValue(LegendPeriodValueFormatStringProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="LegendValueLabelText" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LegendValueLabelTextProperty;

        /// <summary>
        /// Gets or sets a text to be used for value legend for a <see cref="Graph" /> object. Will be shown only for graphs of the
        /// type Line, Step, StepNoRisers or Column. It controls the text used to be
        /// shown in a legend in situations when current date/time of the chart is not set
        /// or is not within the current range.
        /// </summary>
        /// <value>
        /// A string to be used for value legend for a <see cref="Graph" /> object. Will be shown only
        /// for graphs of the type Line, Step, StepNoRiser or Column.
        /// </value>
        [Category("Legend")]
        public string LegendValueLabelText
        {
            get { return (string)this.GetValue(LegendValueLabelTextProperty); }
            set { this.SetValue(LegendValueLabelTextProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="LegendOpenLabelText" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LegendOpenLabelTextProperty;

        /// <summary>
        /// Gets or sets a text to be used for Open value legend for a <see cref="Graph" /> object. Will be shown only for
        /// Candlestick or Ohlc graphs. It controls the text used to be shown in a legend in situations when
        /// current date/time of the chart is not set or is not within the current range.
        /// </summary>
        /// <value>
        /// A text to be used for Open value legend for a <see cref="Graph" /> object. Will be shown only for
        /// Candlestick or Ohlc graphs.
        /// </value>
        [Category("Legend")]
        public string LegendOpenLabelText
        {
            get { return (string)this.GetValue(LegendOpenLabelTextProperty); }
            set { this.SetValue(LegendOpenLabelTextProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="LegendHighLabelText" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LegendHighLabelTextProperty;

        /// <summary>
        /// Gets or sets a text to be used for High value legend for a <see cref="Graph" /> object. Will be shown only for
        /// Candlestick or Ohlc graphs. It controls the text used to be shown in a legend in situations when
        /// current date/time of the chart is not set or is not within the current range.
        /// </summary>
        /// <value>
        /// A text to be used for High value legend for a <see cref="Graph" /> object. Will be shown only for
        /// Candlestick or Ohlc graphs.
        /// </value>
        [Category("Legend")]
        public string LegendHighLabelText
        {
            get { return (string)this.GetValue(LegendHighLabelTextProperty); }
            set { this.SetValue(LegendHighLabelTextProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="LegendLowLabelText" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LegendLowLabelTextProperty;

        /// <summary>
        /// Gets or sets a text to be used for Low value legend for a <see cref="Graph" /> object. Will be shown only for
        /// Candlestick or Ohlc graphs. It controls the text used to be shown in a legend in situations when
        /// current date/time of the chart is not set or is not within the current range.
        /// </summary>
        /// <value>
        /// A text to be used for Low value legend for a <see cref="Graph" /> object. Will be shown only for
        /// Candlestick or Ohlc graphs.
        /// </value>
        [Category("Legend")]
        public string LegendLowLabelText
        {
            get { return (string)this.GetValue(LegendLowLabelTextProperty); }
            set { this.SetValue(LegendLowLabelTextProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="LegendCloseLabelText" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty LegendCloseLabelTextProperty;

        /// <summary>
        /// Gets or sets a text to be used for Close value legend for a <see cref="Graph" /> object. Will be
        /// shown only for Candlestick or Ohlc graphs. It controls the text used to be shown in a legend in
        /// situations when current date/time of the chart is not set or is not within the current range.
        /// </summary>
        /// <value>
        /// A text to be used for Close value legend for a <see cref="Graph" /> object. Will be
        /// shown only for Candlestick or Ohlc graphs.
        /// </value>
        [Category("Legend")]
        public string LegendCloseLabelText
        {
            get { return (string)this.GetValue(LegendCloseLabelTextProperty); }
            set { this.SetValue(LegendCloseLabelTextProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="ShowLegendKey" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowLegendKeyProperty;

        /// <summary>
        /// Gets or sets a value indicating whether the key/mark for a graph in legend should be shown or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if legend key should be shown; otherwise, <c>false</c>. Default value is <c>true</c>.
        /// </value>
        [Category("Legend")]
        public bool ShowLegendKey
        {
            get { return (bool)this.GetValue(ShowLegendKeyProperty); }
            set { this.SetValue(ShowLegendKeyProperty, value); }
        }

        /// <summary>
        /// Identifies the <seealso cref="ShowLegendTitle" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowLegendTitleProperty;

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Title" /> should be shown or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if <see cref="Title" /> should be shown; otherwise, <c>false</c>.
        /// </value>
        [Category("Legend")]
        public bool ShowLegendTitle
        {
            get { return (bool)this.GetValue(ShowLegendTitleProperty); }
            set { this.SetValue(ShowLegendTitleProperty, value); }
        }

        #endregion

        #region AutoSkip

        /// <summary>
        /// Identifies the <seealso cref="AutoSkipValues" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty AutoSkipValuesProperty;

        /// <summary>
        /// Gets or sets a boolean value indicating whether data items that are so close to each other that can't be displayed should be skipped or not. Works only for Line type of the Graph.
        /// </summary>
        /// <value>
        /// <c>true</c> if data items so close to each other that can't be displayed should be skipped; otherwise, <c>false</c>.</value>
        [Category("Behavior")]
        public bool AutoSkipValues
        {
            get { return (bool)this.GetValue(AutoSkipValuesProperty); }
            set { this.SetValue(AutoSkipValuesProperty, value); }
        }

        #endregion

        #region Event bullets

        private ObservableCollection<EventBullet> _eventBullets = new ObservableCollection<EventBullet>();

        /// <summary>
        /// Gets the collection with all <see cref="EventBullet" />-objects in this graph that are bound to the chart.
        /// </summary>
        /// <value>
        /// The collection with all <see cref="EventBullet" />-objects in this graph that are bound to the chart.
        /// </value>
        [Category("Data")]
        public ObservableCollection<EventBullet> EventBullets
        {
            get { return _eventBullets; }
        }

        private bool _dataSetEventBulletsInvalid = true;    
        private ObservableCollection<EventBullet> _dataSetEventBullets = new ObservableCollection<EventBullet>();

        internal ObservableCollection<EventBullet> DataSetEventBullets
        {
            get
            {
                // The bullets for the data set's events are built once and reused until the flag
                // is set again. Events without a Date are skipped. The flag is cleared only after
                // a dated event has been added, so a data set without one is scanned again on each
                // read. When ShowDataSetEvents is off, the collection is returned as it stands.
                if (_dataSetEventBulletsInvalid && DataSet != null && ShowDataSetEvents)
                {
                    // Clearing before a rebuild keeps repeated builds from holding two bullets for
                    // the same event.
                    _dataSetEventBullets.Clear();
                    foreach (EventDataItem item in DataSet.Events)
                    {
                        if (item.Date.HasValue)
                        {
                            EventBullet evt = new EventBullet();
                            evt.Chart = Chart;
                            evt.Graph = this;
                            evt.DataItem = item;
                            evt.Cursor = Cursors.Arrow;
                            _dataSetEventBullets.Add(evt);

                            _dataSetEventBulletsInvalid = false;
                        }
                    }
                }

                return _dataSetEventBullets;
            }
        }
        #endregion
    }
}
