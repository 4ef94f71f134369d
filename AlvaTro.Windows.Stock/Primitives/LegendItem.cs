/*
 * Templated legend entry for one chart graph. Clicking the template part PART_KeyBlock toggles the
 * graph's visibility. SetFormattedValues fills the string properties for open, high, low, close
 * and value, plus a value brush, that the template binds to. With CurrentDataItem set, it formats
 * that item using ItemType. With CurrentDataItem null, it asks the graph's active data set to
 * aggregate the chart's date range and uses PeriodItemType. SetTemplateVisibilities applies the
 * same choice of type to show one of three template sections.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using AlvaTro.Windows.Stock.Data;
using AlvaTro.Windows.Stock.Util;
namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Tempplate control for chart DataGraph legend
    /// </summary>
    [TemplatePart(Name = "PART_KeyBlock", Type = typeof(FrameworkElement))]
    public class LegendItem : Control
    {
        /// <summary>
        /// DefaultStyleKey makes the control use its default style keyed by its own type. Setting
        /// DataContext to itself lets template bindings use plain paths to these properties.
        /// </summary>
        public LegendItem()
        {
            DefaultStyleKey = typeof(LegendItem);
            this.DataContext = this;
        }

        /// <summary>
        ///  Gets or sets link to graph
        /// </summary>
        public Graph Graph
        { get; internal set; }

        /// <summary>
        /// Owning legend, set from inside the assembly. SetFormattedValues does nothing until it is
        /// set and enabled, and its brushes decide the value colouring.
        /// </summary>
        public Legend Legend
        { get; internal set; }

        /// <summary>
        ///     When overridden in a derived class, is invoked whenever
        ///     application code or internal processes (such as a rebuilding layout pass) call
        ///     <see cref="M:System.Windows.Controls.Control.ApplyTemplate"></see>. In simplest terms, this
        ///     means the method is called just before a UI element displays in an application.
        ///     For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template lacks PART_KeyBlock, no click handler is attached and the graph
            // cannot be toggled from this item.
            FrameworkElement element = (FrameworkElement)TreeHelper.TemplateFindName("PART_KeyBlock", this);
            if (element != null)
            {
                element.PreviewMouseUp += new MouseButtonEventHandler(keyBlock_PreviewMouseUp);
            }
        }

        /// <summary>
        /// Assumes Graph is set. Any state other than Visible, including Hidden, becomes Visible;
        /// Visible becomes Collapsed.
        /// </summary>
        private void keyBlock_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.Graph.Visibility != Visibility.Visible)
            { this.Graph.Visibility = Visibility.Visible; }
            else
            { this.Graph.Visibility = Visibility.Collapsed; }

        }

        /// <summary>
        ///     CurrentDataItem dependency property.
        /// </summary>
        public static readonly DependencyProperty CurrentDataItemProperty =
            DependencyProperty.Register("CurrentDataItem", typeof(AggregateDataItem), typeof(LegendItem),
                new PropertyMetadata(null, new PropertyChangedCallback(CurrentDataItemProperty_Changed)));


        /// <summary>
        /// Gets or sets the AggregateDataItem object from chart dataset
        /// </summary>
        public AggregateDataItem CurrentDataItem
        {
            get { return (AggregateDataItem)GetValue(CurrentDataItemProperty); }
            set { SetValue(CurrentDataItemProperty, value); }
        }

        /// <summary>
        /// Runs on every change, including a change to null, which switches the item from
        /// single-item display to the period summary.
        /// </summary>
        private static void CurrentDataItemProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LegendItem item = (LegendItem)d;
            item.SetFormattedValues();
        }

        /// <summary>
        /// Requires Legend to be set and enabled, and Graph, Chart and ActiveDataSet to be
        /// non-null; otherwise it returns and leaves the previously formatted strings as they were.
        /// It is internal, so other code in the assembly can call it to refresh the legend.
        /// </summary>
        internal void SetFormattedValues()
        {
            if (this.Legend != null && this.Legend.IsEnabled && this.Graph != null && this.Graph.Chart != null && this.Graph.ActiveDataSet != null)
            {
                AggregateDataItem dataItem;
                string valueFormatString = this.Graph.LegendValueFormatString;
                if (CurrentDataItem != null)
                {
                    dataItem = CurrentDataItem;
                }
                else
                {
                    // Period summary: the chart start date goes through GetGroupingDateTime with
                    // the chart's grouping interval before the query, and the chart end date is
                    // used as is. The period format string replaces the normal one only in this
                    // mode and only when it is non-empty.
                    dataItem = this.Graph.ActiveDataSet.GetAggregateDataForPeriod(this.Graph.Chart.StartDate.GetGroupingDateTime(this.Graph.Chart.GroupingInterval), this.Graph.Chart.EndDate);
                    if (!string.IsNullOrEmpty(this.Graph.LegendPeriodValueFormatString))
                    {
                        valueFormatString = this.Graph.LegendPeriodValueFormatString;
                    }
                }
                // When there is no item, the strings and brush keep their old values, but the
                // template visibilities are still updated below.
                if (dataItem != null)
                {
                    // Candlestick and OHLC graphs show the raw price properties. Other graph types
                    // derive all four strings from the graph's DataField. For Volume, Open shows
                    // VolumeOpen and High shows VolumeHigh; for Close, all four show Close,
                    // because GetValue collapses First, Max, Min and Last for price fields.
                    if (this.Graph.GraphType == GraphType.Candlestick || this.Graph.GraphType == GraphType.Ohlc)
                    {
                        SetValue(FormattedOpenProperty, dataItem.Open.ToString(valueFormatString));
                        SetValue(FormattedHighProperty, dataItem.High.ToString(valueFormatString));
                        SetValue(FormattedLowProperty, dataItem.Low.ToString(valueFormatString));
                        SetValue(FormattedCloseProperty, dataItem.Close.ToString(valueFormatString));
                    }
                    else
                    {
                        SetValue(FormattedOpenProperty, dataItem.GetValue(this.Graph.DataField, PeriodValue.First).ToString(valueFormatString));
                        SetValue(FormattedHighProperty, dataItem.GetValue(this.Graph.DataField, PeriodValue.Max).ToString(valueFormatString));
                        SetValue(FormattedLowProperty, dataItem.GetValue(this.Graph.DataField, PeriodValue.Min).ToString(valueFormatString));
                        SetValue(FormattedCloseProperty, dataItem.GetValue(this.Graph.DataField, PeriodValue.Last).ToString(valueFormatString));
                    }
                    // Uses the same rule as SetTemplateVisibilities, so the value computed here
                    // matches the section that is shown.
                    LegendItemType itemType = (CurrentDataItem == null) ? this.PeriodItemType : this.ItemType;

                    // Base value for the graph's field and period mode; the change types below
                    // replace it.
                    double value = dataItem.GetValue(this.Graph.DataField, this.Graph.PeriodValue);
                    if (itemType == LegendItemType.ValueChange)
                    {
                        // For one item the change comes from the graph; for the period summary,
                        // the data set computes it over the same date range used for the
                        // aggregate.
                        if (CurrentDataItem != null)
                        {
                            value = this.Graph.GetValueChange(value);
                        }
                        else
                        {
                            value = this.Graph.ActiveDataSet.GetPeriodValueChange(this.Graph.DataField, this.Graph.PeriodValue, this.Graph.Chart.StartDate.GetGroupingDateTime(this.Graph.Chart.GroupingInterval), this.Graph.Chart.EndDate);
                        }
                    }
                    else if (itemType == LegendItemType.PercentChange)
                    {
                        if (CurrentDataItem != null)
                        {
                            value = this.Graph.GetPercentChange(value);
                        }
                        else
                        {
                            value = this.Graph.ActiveDataSet.GetPeriodPercentChange(this.Graph.DataField, this.Graph.PeriodValue, this.Graph.Chart.StartDate.GetGroupingDateTime(this.Graph.Chart.GroupingInterval), this.Graph.Chart.EndDate);
                        }
                    }

                    SetValue(FormattedValueProperty, value.ToString(valueFormatString));
                    // Fallback chain: the legend's value brush, then this control's Foreground.
                    // The up and down brushes each fall back to that normal brush.
                    Brush normalBrush = this.Legend.ValueForeground ?? this.Foreground;
                    Brush upBrush = this.Legend.PositiveValueForeground ?? normalBrush;
                    Brush downBrush = this.Legend.NegativeValueForeground ?? normalBrush;
                    switch (itemType)
                    {
                        case LegendItemType.Value:
                            SetValue(ValueForegroundProperty, normalBrush);
                            break;
                        case LegendItemType.ValueChange:
                        case LegendItemType.PercentChange:
                            // Colour follows the sign: 0 keeps the normal brush, +1.5 takes the up
                            // brush and -0.5 takes the down brush.
                            SetValue(ValueForegroundProperty, value == 0 ? normalBrush : value > 0 ? upBrush : downBrush);
                            break;
                        case LegendItemType.OpenClose:
                        case LegendItemType.Ohlc:
                            // Colours by close against open even for line-type graphs, not by the
                            // graph's DataField. With open 10 and close 12 the up brush is used;
                            // with equal values the normal brush is used.
                            SetValue(ValueForegroundProperty, (dataItem.Close == dataItem.Open) ? normalBrush : dataItem.Close > dataItem.Open ? upBrush : downBrush);
                            SetValue(OhlcTemplateVisibilityProperty, Visibility.Visible);
                            break;
                    }
                }

                // Runs even when dataItem is null, so the visible section always follows the
                // current mode.
                SetTemplateVisibilities();
            }
        }


        /// <summary>
        ///     FormattedValue dependency property.
        /// </summary>
        public static readonly DependencyProperty FormattedValueProperty =
            DependencyProperty.Register("FormattedValue", typeof(string), typeof(LegendItem),
                new PropertyMetadata(null));


        /// <summary>
        /// Getter only; SetFormattedValues writes it with the graph's format string.
        /// </summary>
        public string FormattedValue
        {
            get { return (string)GetValue(FormattedValueProperty); }
        }


        /// <summary>
        ///     FormattedOpen dependency property.
        /// </summary>
        public static readonly DependencyProperty FormattedOpenProperty =
            DependencyProperty.Register("FormattedOpen", typeof(string), typeof(LegendItem),
                new PropertyMetadata(null));


        /// <summary>
        /// Filled from Open or from the First mode of the graph's field, depending on the graph
        /// type.
        /// </summary>
        public string FormattedOpen
        {
            get { return (string)GetValue(FormattedOpenProperty); }
        }



        /// <summary>
        ///     FormattedHigh dependency property.
        /// </summary>
        public static readonly DependencyProperty FormattedHighProperty =
            DependencyProperty.Register("FormattedHigh", typeof(string), typeof(LegendItem),
                new PropertyMetadata(null));



        /// <summary>
        /// Filled from High or from the Max mode of the graph's field.
        /// </summary>
        public string FormattedHigh
        {
            get { return (string)GetValue(FormattedHighProperty); }
        }



        /// <summary>
        ///     FormattedLow dependency property.
        /// </summary>
        public static readonly DependencyProperty FormattedLowProperty =
            DependencyProperty.Register("FormattedLow", typeof(string), typeof(LegendItem),
                new PropertyMetadata(null));



        /// <summary>
        /// Filled from Low or from the Min mode of the graph's field.
        /// </summary>
        public string FormattedLow
        {
            get { return (string)GetValue(FormattedLowProperty); }
        }
        /// <summary>
        ///     FormattedClose dependency property.
        /// </summary>
        public static readonly DependencyProperty FormattedCloseProperty =
            DependencyProperty.Register("FormattedClose", typeof(string), typeof(LegendItem),
                new PropertyMetadata(null));



        /// <summary>
        /// Filled from Close or from the Last mode of the graph's field.
        /// </summary>
        public string FormattedClose
        {
            get { return (string)GetValue(FormattedCloseProperty); }
        }




        /// <summary>
        ///     ItemType dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemTypeProperty =
            DependencyProperty.Register("ItemType", typeof(LegendItemType), typeof(LegendItem),
                new PropertyMetadata(LegendItemType.Value, new PropertyChangedCallback(ItemTypeProperty_Changed)));

        /// <summary>
        /// Gets or sets type of values shown for current item
        /// </summary>
        public LegendItemType ItemType
        {
            get { return (LegendItemType)GetValue(ItemTypeProperty); }
            set { SetValue(ItemTypeProperty, value); }
        }

        /// <summary>
        /// Only the section visibilities are refreshed here; the strings and brush for the new type
        /// are computed on the next SetFormattedValues call.
        /// </summary>
        private static void ItemTypeProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LegendItem item = (LegendItem)d;
            item.SetTemplateVisibilities();
        }
        /// <summary>
        /// Gets or sets type of values shown for items that represent grouped periods
        /// </summary>
        public LegendItemType PeriodItemType
        {
            get { return (LegendItemType)GetValue(PeriodItemTypeProperty); }
            set { SetValue(PeriodItemTypeProperty, value); }
        }

        /// <summary>
        ///     PeriodItemType dependency property.
        /// </summary>
        public static readonly DependencyProperty PeriodItemTypeProperty =
            DependencyProperty.Register("PeriodItemType", typeof(LegendItemType), typeof(LegendItem),
                new PropertyMetadata(LegendItemType.OpenClose, new PropertyChangedCallback(PeriodItemTypeProperty_Changed)));

        private static void PeriodItemTypeProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LegendItem item = (LegendItem)d;
            item.SetTemplateVisibilities();
        }


        /// <summary>
        /// All three sections are collapsed first and then at most one is shown; a type not listed
        /// in the switch leaves all of them collapsed.
        /// </summary>
        private void SetTemplateVisibilities()
        {
            SetValue(ValueTemplateVisibilityProperty, Visibility.Collapsed);
            SetValue(OpenCloseTemplateVisibilityProperty, Visibility.Collapsed);
            SetValue(OhlcTemplateVisibilityProperty, Visibility.Collapsed);

            LegendItemType itemType = (this.CurrentDataItem == null) ? this.PeriodItemType : this.ItemType;
            switch (itemType)
            {
                case LegendItemType.Value:
                case LegendItemType.ValueChange:
                case LegendItemType.PercentChange:
                    SetValue(ValueTemplateVisibilityProperty, Visibility.Visible);
                    break;
                case LegendItemType.OpenClose:
                    SetValue(OpenCloseTemplateVisibilityProperty, Visibility.Visible);
                    break;
                case LegendItemType.Ohlc:
                    SetValue(OhlcTemplateVisibilityProperty, Visibility.Visible);
                    break;
            }
        }

        /// <summary>
        ///     ValueTemplateVisibility dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueTemplateVisibilityProperty =
            DependencyProperty.Register("ValueTemplateVisibility", typeof(Visibility), typeof(LegendItem),
                new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Visible for Value, ValueChange and PercentChange.
        /// </summary>
        public Visibility ValueTemplateVisibility
        {
            get { return (Visibility)GetValue(ValueTemplateVisibilityProperty); }
        }

        /// <summary>
        ///     OpenCloseTemplateVisibility dependency property.
        /// </summary>
        public static readonly DependencyProperty OpenCloseTemplateVisibilityProperty =
            DependencyProperty.Register("OpenCloseTemplateVisibility", typeof(Visibility), typeof(LegendItem),
                new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Visible only when the effective item type is OpenClose.
        /// </summary>
        public Visibility OpenCloseTemplateVisibility
        {
            get { return (Visibility)GetValue(OpenCloseTemplateVisibilityProperty); }
        }

        /// <summary>
        ///     OhlcTemplateVisibility dependency property.
        /// </summary>
        public static readonly DependencyProperty OhlcTemplateVisibilityProperty =
            DependencyProperty.Register("OhlcTemplateVisibility", typeof(Visibility), typeof(LegendItem),
                new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Visible only when the effective item type is Ohlc.
        /// </summary>
        public Visibility OhlcTemplateVisibility
        {
            get { return (Visibility)GetValue(OhlcTemplateVisibilityProperty); }
        }

        /// <summary>
        ///     ValueFormatString dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueFormatStringProperty =
            DependencyProperty.Register("ValueFormatString", typeof(string), typeof(LegendItem),
                new PropertyMetadata("0.##"));

        /// <summary>
        /// Defaults to "0.##", which keeps up to two decimals: 3.14159 becomes "3.14" and 5 becomes
        /// "5".
        /// </summary>
        public string ValueFormatString
        {
            get { return (string)GetValue(ValueFormatStringProperty); }
            set { SetValue(ValueFormatStringProperty, value); }
        }

        /// <summary>
        ///     ValueForeground dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueForegroundProperty =
            DependencyProperty.Register("ValueForeground", typeof(Brush), typeof(LegendItem),
                new PropertyMetadata(null, new PropertyChangedCallback(ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual)));

        /// <summary>
        /// Written only by SetFormattedValues; each change runs ElementInvalidator's measure,
        /// arrange and visual callback.
        /// </summary>
        public Brush ValueForeground
        {
            get { return (Brush)GetValue(ValueForegroundProperty); }
        }
    }
}
