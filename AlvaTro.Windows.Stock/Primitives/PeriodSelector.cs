using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using AlvaTro.Windows.Stock.Data;
using AlvaTro.Windows.Stock.Util;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// A control that allows the user to select a period of time to display in the chart. The user can select a preset region 
    /// or define a region to display by entering beginning and ending dates.
    /// </summary>
    [ContentProperty("PresetPeriods")]
    [TemplatePart(Name = "PART_DateSizerInput", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_StartDateInput", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_EndDateInput", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_PresetPeriodPanel", Type = typeof(Panel))]
    public class PeriodSelector : Control
    {
        StockChart _stockChart;
        TextBox _dateSizerInput;
        TextBox _startDateInput;
        TextBox _endDateInput;
        Panel _presetPeriodPanel;

        public static readonly DependencyProperty CalculatedDateFormatStringProperty =
            DependencyProperty.Register("CalculatedDateFormatString",
                                        typeof(string),
                                        typeof(PeriodSelector),
                                        new PropertyMetadata("G", CalculatedDateFormatStringProperty_Changed));

        public static readonly DependencyProperty DateFormatStringProperty =
            DependencyProperty.Register("DateFormatString",
                                        typeof(string),
                                        typeof(PeriodSelector),
                                        new PropertyMetadata(null, DateFormatStringProperty_Changed));

        public static readonly DependencyProperty DataPrecisionProperty =
            DependencyProperty.Register("DataPrecision",
                                        typeof(DataGroupingInterval),
                                        typeof(PeriodSelector),
                                        new PropertyMetadata(DataGroupingInterval.Raw, DataPrecisionProperty_Changed));

        /// <summary>
        /// Creates a new PeriodSelector
        /// </summary>
        public PeriodSelector()
        {
            // Default to the base styling template for the selector
            this.DefaultStyleKey = typeof(PeriodSelector);

            // Whenever the collection changes, add the event handler so that we can detect clicks on each preset period
            // button.
            _presetPeriods.CollectionChanged += new NotifyCollectionChangedEventHandler(_presetPeriods_CollectionChanged);
        }

        /// <summary>
        /// Hooks up or releases the click handlers of the preset period buttons and keeps the panel in sync with the collection.
        /// </summary>
        void _presetPeriods_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Old buttons are unhooked before new ones are hooked, so a Replace action leaves the
            // replaced button without a handler and out of the panel.
            if (e.OldItems != null)
            {
                // Every item in the collection has to be a PresetPeriodButton; any other type
                // fails the cast here.
                foreach (PresetPeriodButton preset in e.OldItems)
                {
                    preset.Click -= new RoutedEventHandler(preset_Click);
                }
                RemovePresetPeriodsFromPanel(e.OldItems);
            }

            if (e.NewItems != null)
            {
                foreach (PresetPeriodButton preset in e.NewItems)
                {
                    preset.Click += new RoutedEventHandler(preset_Click);
                }
                AddPresetPeriodsToPanel(e.NewItems);
            }
        }

        /// <summary>
        /// The format string that is applied to the dates in the start and end textboxes. This CalculatedDateFormatString
        /// is calculated. If the DateFormatString is specified using the property, the CalculatedDateFormatString will 
        /// return that value. Otherwise, a preset value based on the data precision is returned.
        /// </summary>
        public string CalculatedDateFormatString
        {
            get { return (string)GetValue(CalculatedDateFormatStringProperty); }
        }

        /// <summary>
        /// Gets called when the format string has changed, so that we can rebind the controls and resize them to adjust.
        /// </summary>
        private static void CalculatedDateFormatStringProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PeriodSelector periodSelector = (PeriodSelector)d;
            periodSelector.SetTextBoxSizes();
            // Sizing runs before rebinding, so both the widths and the bound text follow the new
            // format. The converter parameter is fixed when the binding is created, so the
            // bindings have to be rebuilt for the new format to show.
            periodSelector.SetTextBoxBindings();

            ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual(d, e);
        }

        /// <summary>
        /// The format string that is applied to the dates in the start and end textboxes. This is the same format string
        /// that will be applied to the text boxes at all times. The format string will not transition from time views to date
        /// views, based on the zoom level. If the DateFormatString is not specified (is left as null), a DateFormatString
        /// will be applied automatically, and will transition from time views to date views, using a preset value.
        /// </summary>
        public string DateFormatString
        {
            get { return (string)GetValue(DateFormatStringProperty); }
            set { SetValue(DateFormatStringProperty, value ); }
        }

        /// <summary>
        /// Gets called when the format string has changed, so that we can calculated a new value for the 
        /// CalculatedDateFormatString property.
        /// </summary>
        private static void DateFormatStringProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null DateFormatString leaves the calculated value unchanged here; it is replaced
            // by a preset only the next time SetCalculatedDateFormatString runs, for example when
            // the precision changes or the text boxes are resized.
            if (e.NewValue != null) { ((PeriodSelector)d).SetValue(CalculatedDateFormatStringProperty, (string)e.NewValue); }
            ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual(d, e);
        }

        /// <summary>
        /// Gets or sets the minimum date display precision. This value is sent from the StockChart that contiains
        /// this PeriodSelector, and should not be changed manually. If it is changed manually, it will be overwritten
        /// shortly afterwards by the StockChart.
        /// </summary>
        public DataGroupingInterval DataPrecision
        {
            get { return (DataGroupingInterval)GetValue(DataPrecisionProperty); }
            set { SetValue(DataPrecisionProperty, value); }
        }

        /// <summary>
        /// Called when the DataPrecision dependency property has changed, so that we can calculate a new value for
        /// the CalculatedDateFormatString property.
        /// </summary>
        private static void DataPrecisionProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PeriodSelector periodSelector = (PeriodSelector)d;
            periodSelector.SetCalculatedDateFormatString();
        }

        /// <summary>
        /// Sets the CalculatedDateFormatString. If the DateFormatString is not empty, then that value will be set as the
        /// calculated value. Otherwise, a reasonable value is chosen.
        /// </summary>
        private void SetCalculatedDateFormatString()
        {
            // An empty string counts as not specified, the same as null, so a preset based on
            // precision is chosen.
            if (!string.IsNullOrEmpty(DateFormatString))
            {
                SetValue(CalculatedDateFormatStringProperty, DateFormatString);
            }
            else
            {
                SetValue(CalculatedDateFormatStringProperty, GetPresetDateFormatString(DataPrecision));
            }
        }

        /// <summary>
        /// Based on the data precision, as well as the length of the raw data, a DateFormatString
        /// will be chosen. Ex. for daily or coarser precision, a date only format string will be
        /// used, as the time isn't that useful. If less than a day of data is available, then a time only
        /// format string will be used, as the user is more likely to want to view the data time.
        /// </summary>
        /// <param name="precision">The data precision</param>
        /// <returns>A reasonable .NET date format string</returns>
        private string GetPresetDateFormatString(DataGroupingInterval precision)
        {
            // Until a chart with a main data set is attached, the general format "G" is used,
            // which shows both date and time.
            if (_stockChart == null || _stockChart.MainDataSet == null)
            {
                return "G";
            }

            switch (precision)
            {
                case DataGroupingInterval.Raw:
                case DataGroupingInterval.HundredMilliseconds:
                case DataGroupingInterval.Second:
                case DataGroupingInterval.FiveSeconds:
                case DataGroupingInterval.FifteenSeconds:
                {
                    // The choice depends on the span of the raw data, not on the visible range.
                    // For example, raw data covering 20 hours gives "T" (long time only), while 3
                    // days gives "G".
                    TimeSpan dataLength = _stockChart.MainDataSet.AggregateData[DataGroupingInterval.Raw].EndDate -
                                          _stockChart.MainDataSet.AggregateData[DataGroupingInterval.Raw].StartDate;
                    if (dataLength.TotalDays >= 1)
                    {
                        return "G";
                    }
                    else
                    {
                        return "T";
                    }
                }
                case DataGroupingInterval.Minute:
                case DataGroupingInterval.FiveMinutes:
                case DataGroupingInterval.FifteenMinutes:
                case DataGroupingInterval.Hour:
                case DataGroupingInterval.SixHours:
                {
                    // Minute to six-hour precision uses the short forms: "g" (short date and short
                    // time) when the data spans at least a day, and "t" (short time) otherwise.
                    TimeSpan dataLength = _stockChart.MainDataSet.AggregateData[DataGroupingInterval.Raw].EndDate -
                                          _stockChart.MainDataSet.AggregateData[DataGroupingInterval.Raw].StartDate;
                    if (dataLength.TotalDays >= 1)
                    {
                        return "g";
                    }
                    else
                    {
                        return "t";
                    }
                }
                case DataGroupingInterval.Day:
                case DataGroupingInterval.Week:
                case DataGroupingInterval.Month:
                case DataGroupingInterval.Quarter:
                case DataGroupingInterval.Year:
                // Day and coarser precision, and any unlisted interval, show the date only,
                // because the time of day carries no meaning at that grouping.
                default:
                {
                    return "d";
                }
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template parts are all optional. Missing parts are left null, and sizing and
            // binding skip them.
            _dateSizerInput = (TextBox)TreeHelper.TemplateFindName("PART_DateSizerInput", this);
            _startDateInput = (TextBox)TreeHelper.TemplateFindName("PART_StartDateInput", this);
            // Text typed into the date boxes is checked only when focus leaves the box.
            if (_startDateInput != null)
            {
                _startDateInput.LostFocus += new RoutedEventHandler(_startDateInput_LostFocus);
            }
            _endDateInput = (TextBox)TreeHelper.TemplateFindName("PART_EndDateInput", this);
            if (_endDateInput != null)
            {
                _endDateInput.LostFocus += new RoutedEventHandler(_endDateInput_LostFocus);
            }
            SetTextBoxSizes();
            SetTextBoxBindings();

            _presetPeriodPanel = (Panel)TreeHelper.TemplateFindName("PART_PresetPeriodPanel", this);
            // Buttons added before the template was applied were skipped because there was no
            // panel yet. The whole collection is added here, and the Contains check makes repeated
            // template applications harmless.
            AddPresetPeriodsToPanel(this.PresetPeriods);
        }

        /// <summary>
        /// Called when the user is finished editing the start date textbox. This allows us to validate the input
        /// and rebind the text to the original value if it is invalid.
        /// </summary>
        void _startDateInput_LostFocus(object sender, RoutedEventArgs e)
        {
            DateTime startDate;

            // Text that does not parse is thrown away by pushing the chart's current date back
            // into the box. Text that does parse is left for the two-way binding and its converter
            // to write back.
            if (!DateTime.TryParse(_startDateInput.Text, out startDate))
            {
                _startDateInput.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            }
        }

        /// <summary>
        /// Called when the user is finished editing the end date textbox. This allows us to validate the input
        /// and rebind the text to the original value if it is invalid.
        /// </summary>
        void _endDateInput_LostFocus(object sender, RoutedEventArgs e)
        {
            DateTime endDate;

            if (!DateTime.TryParse(_endDateInput.Text, out endDate))
            {
                _endDateInput.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            }
        }

        /// <summary>
        /// Set the size of the start and end TextBoxes, so that it will display a date using the currently specified date format string
        /// completely (without shortening, or without horizontal scrolling in the box). This enables some fancy adaptive behavior, where
        /// once a certain level of zoom is reached, the date format automatically switches from time views to date views.
        /// </summary>
        private void SetTextBoxSizes()
        {
            // The start and end boxes are assumed to exist whenever the sizer part exists.
            if (_dateSizerInput != null)
            {
                // The calculated format is refreshed before measuring, so the sizer text always
                // uses the format the bindings will use next.
                SetCalculatedDateFormatString();
                //SomeRandomDate is set using the CalculatedDateFormatString, and is used to size the date text boxes so that
                //the contents fit exactly and without horizontal scrollbars.
                _dateSizerInput.Measure(new Size(0, double.PositiveInfinity));
                // The sample date has every field non-zero, a two-digit day, an evening hour and a
                // two-digit month, so whichever format string is active it produces text at least
                // as wide as most real dates. The sizer is first measured with zero width and then
                // with infinite width so that it reports the full unclipped width of this text.
                _dateSizerInput.Text = new DateTime(2008, 12, 30, 22, 22, 22, 999).ToString(CalculatedDateFormatString);
                _dateSizerInput.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The extra 10% of width is a margin so the formatted date fits without horizontal
                // scrolling; both boxes share one width, so the start and end dates line up.
                _startDateInput.Width = _dateSizerInput.DesiredSize.Width * 1.1;
                _endDateInput.Width = _startDateInput.Width;
            }
        }

        /// <summary>
        /// Sets up the start and end textbox bindings to the specified StockChart, using the current CalculatedDateFormatString
        /// and a DateTimeToStringValueConverter.
        /// </summary>
        private void SetTextBoxBindings()
        {
            // With no chart attached, the text boxes keep any binding they already have.
            if (this.StockChart != null)
            {
                if (_startDateInput != null)
                {
                    // Any earlier binding is cleared first, so that the binding with the current
                    // format string is the only one.
                    BindingOperations.ClearBinding(_startDateInput, TextBox.TextProperty);
                    Binding startDateTextBoxBinding = new Binding();
                    startDateTextBoxBinding.Source = this.StockChart;
                    startDateTextBoxBinding.Path = new PropertyPath("StartDate");
                    startDateTextBoxBinding.Mode = BindingMode.TwoWay;
                    startDateTextBoxBinding.Converter = new DateTimeToFormattedStringValueConverter();
                    startDateTextBoxBinding.ConverterParameter = this.CalculatedDateFormatString;
                    _startDateInput.SetBinding(TextBox.TextProperty, startDateTextBoxBinding);
                }

                if (_endDateInput != null)
                {
                    BindingOperations.ClearBinding(_endDateInput, TextBox.TextProperty);
                    Binding endDateTextBoxBinding = new Binding();
                    endDateTextBoxBinding.Source = this.StockChart;
                    endDateTextBoxBinding.Path = new PropertyPath("EndDate");
                    endDateTextBoxBinding.Mode = BindingMode.TwoWay;
                    endDateTextBoxBinding.Converter = new DateTimeToFormattedStringValueConverter();
                    endDateTextBoxBinding.ConverterParameter = this.CalculatedDateFormatString;
                    _endDateInput.SetBinding(TextBox.TextProperty, endDateTextBoxBinding);
                }
            }
        }

        /// <summary>
        /// Gets the preset periods collection.
        /// </summary>
        public ObservableCollection<PresetPeriodButton> PresetPeriods
        {
            get
            {
                return _presetPeriods;
            }
        }
        ObservableCollection<PresetPeriodButton> _presetPeriods = new ObservableCollection<PresetPeriodButton>();


        /// <summary>
        /// Removes the given preset period buttons from the panel, if the panel has been created.
        /// </summary>
        private void RemovePresetPeriodsFromPanel(System.Collections.IList presets)
        {
            if (_presetPeriodPanel != null)
            {
                // Remove the given preset periods from the panel
                foreach (PresetPeriodButton preset in presets)
                {
                    // Buttons that are not in the panel, for example because they were added
                    // before the template existed, are skipped.
                    if (_presetPeriodPanel.Children.Contains(preset))
                    {
                        _presetPeriodPanel.Children.Remove(preset);
                    }
                }
            }
        }

        /// <summary>
        /// When the period selection panel is not created, this method will add the preset period buttons to the panel when it
        /// is available. Otherwise, it will add them directly.
        /// </summary>
        private void AddPresetPeriodsToPanel(System.Collections.IList presets)
        {
            // It is possible that we have inserted the preset peridos before the panel has been created
            // If that's the case, put them in when the panel inevitably turns up.
            if (_presetPeriodPanel != null)
            {
                // Add everything in the preset perios collection to the panel
                foreach (PresetPeriodButton preset in presets)
                {
                    // A button can only have one visual parent, so it is added to the panel only
                    // when it is not already there.
                    if (!_presetPeriodPanel.Children.Contains(preset))
                    {
                        _presetPeriodPanel.Children.Add(preset);
                    }
                }
            }
        }

        /// <summary>
        /// Whenever a preset period occurs, this determines if we zoom out to the left, or zoom out to the right
        /// compared to the original position. ZoomOutToRight means the left hand side of the chart stays the same, and
        /// moves the right hand side of the chart.
        /// </summary>
        public bool ZoomToEnd
        {
            get { return (bool)GetValue(ZoomToEndProperty); }
            set { SetValue(ZoomToEndProperty, value); }
        }

        /// <summary>
        /// Defaults to true, so presets keep the current end date and move the start back.
        /// </summary>
        public static readonly DependencyProperty ZoomToEndProperty =
            DependencyProperty.Register("ZoomToEnd",
                                        typeof(bool),
                                        typeof(PeriodSelector),
                                        new PropertyMetadata(true,
                                                             ElementInvalidator.
                                                                PropertyChanged_InvalidateMeasureArrangeVisual)
                );

        /// <summary>
        /// The completion event fires after the zoom, with the chart's dates as they are after the
        /// change. It does not fire when no chart is attached.
        /// </summary>
        void preset_Click(object sender, RoutedEventArgs e)
        {
            PresetPeriodButton btn = (PresetPeriodButton)sender;
            Zoom(btn.Interval, btn.Quantity);

            if (this.StockChart != null)
            {
                OnPresetPeriodChangeCompleted(sender, new DateChangeCompletedEventArgs(this.StockChart.StartDate, this.StockChart.EndDate));
            }
        }

        private void Zoom(DataGroupingInterval interval, double quantity)
        {
            // The zoom is skipped while either chart date is still at its DateTime limit, because
            // adding or subtracting a period from MinValue or MaxValue would throw.
            if (_stockChart != null && _stockChart.StartDate > DateTime.MinValue && _stockChart.EndDate < DateTime.MaxValue)
            {


                // A NaN quantity selects the whole raw data range. Both dates are set inside
                // IsDateChangeInProgress, so the chart can treat the two assignments as one
                // change.
                if (double.IsNaN(quantity))
                {
                    //Handle ALL
                    _stockChart.IsDateChangeInProgress = true;
                    _stockChart.StartDate = _stockChart.MainDataSet.AggregateData[DataGroupingInterval.Raw].StartDate;
                    _stockChart.EndDate = _stockChart.MainDataSet.AggregateData[DataGroupingInterval.Raw].EndDate;
                    _stockChart.IsDateChangeInProgress = false;
                }
                else if (quantity == 0)
                {
                    //Handle custom
                    _stockChart.StartDate = _stockChart.EndDate.GetGroupingDateTime(interval);
                }
                else
                {
                    //Handle others (dependent on 'ZoomToEnd')
                    switch (interval)
                    {
                        case DataGroupingInterval.Year:
                            {
                                if (this.ZoomToEnd)
                                {
                                    // Year, quarter and month steps truncate the quantity to an
                                    // integer, so 1.5 years counts as 1. The smaller units keep
                                    // the fraction, so 1.5 days is 36 hours.
                                    _stockChart.StartDate = _stockChart.EndDate.AddYears(-(int)quantity);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddYears((int)quantity);
                                }
                                break;
                            }
                        case DataGroupingInterval.Quarter:
                            {
                                if (this.ZoomToEnd)
                                {
                                    // A quarter is three calendar months; for example a quantity
                                    // of 2 moves the date by 6 months.
                                    _stockChart.StartDate = _stockChart.EndDate.AddMonths((-(int)quantity) * 3);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddMonths(((int)quantity) * 3);
                                }
                                break;
                            }
                        case DataGroupingInterval.Month:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddMonths(-(int)quantity);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddMonths((int)quantity);
                                }
                                break;
                            }
                        case DataGroupingInterval.Week:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddDays(-quantity * 7);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddDays(quantity * 7);
                                }
                                break;
                            }
                        case DataGroupingInterval.Day:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddDays(-quantity);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddDays(quantity);
                                }
                                break;
                            }
                        case DataGroupingInterval.SixHours:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddHours(-quantity*6);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddHours(quantity*6);
                                }
                                break;
                            }
                        case DataGroupingInterval.Hour:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddHours(-quantity);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddHours(quantity);
                                }
                                break;
                            }
                        case DataGroupingInterval.FifteenMinutes:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddMinutes(-quantity * 15);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddMinutes(quantity * 15);
                                }
                                break;
                            }
                        case DataGroupingInterval.FiveMinutes:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddMinutes(-quantity * 5);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddMinutes(quantity * 5);
                                }
                                break;
                            }
                        case DataGroupingInterval.Minute:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddMinutes(-quantity);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddMinutes(quantity);
                                }
                                break;
                            }
                        case DataGroupingInterval.FifteenSeconds:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddSeconds(-quantity * 15);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddSeconds(quantity * 15);
                                }
                                break;
                            }
                        case DataGroupingInterval.FiveSeconds:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddSeconds(-quantity * 5);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddSeconds(quantity * 5);
                                }
                                break;
                            }
                        case DataGroupingInterval.Second:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddSeconds(-quantity);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddSeconds(quantity);
                                }
                                break;
                            }
                        case DataGroupingInterval.HundredMilliseconds:
                            {
                                if (this.ZoomToEnd)
                                {
                                    _stockChart.StartDate = _stockChart.EndDate.AddMilliseconds(-quantity * 100);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddMilliseconds(quantity * 100);
                                }
                                break;
                            }
                        case DataGroupingInterval.Raw:
                            {
                                if (this.ZoomToEnd)
                                {
                                    // At raw precision the quantity is taken as milliseconds.
                                    _stockChart.StartDate = _stockChart.EndDate.AddMilliseconds(-quantity);
                                }
                                else
                                {
                                    _stockChart.EndDate = _stockChart.StartDate.AddMilliseconds(quantity);
                                }
                                break;
                            }
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the custom zoom period level is enabled. The custom zoom period allows the user to
        /// enter arbitrary beginning and ending dates by editing the date text boxes.
        /// </summary>
        public bool IsCustomPeriodEnabled
        {
            get { return (bool)GetValue(IsCustomPeriodEnabledProperty); }
            set { SetValue(IsCustomPeriodEnabledProperty, value); }
        }

        public static readonly DependencyProperty IsCustomPeriodEnabledProperty =
            DependencyProperty.Register("IsCustomPeriodEnabled", 
                                        typeof(bool), 
                                        typeof(PeriodSelector), 
                                        new PropertyMetadata(true, IsCustomPeriodEnabledProperty_Changed)
                                        );

        /// <summary>
        /// This is called when the IsCustomPeriodEnabled property has changed. Use this to update the CustomPeriodVisibility property.
        /// </summary>
        private static void IsCustomPeriodEnabledProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PeriodSelector)d).CustomPeriodVisibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Gets or sets the visibility of the custom period section. This is automatically updated when the IsCustomPeriod
        /// dependency property has changed.
        /// </summary>
        public Visibility CustomPeriodVisibility
        {
            get { return (Visibility)GetValue(CustomPeriodVisibilityProperty); }
            set { SetValue(CustomPeriodVisibilityProperty, value); }
        }

        public static readonly DependencyProperty CustomPeriodVisibilityProperty =
            DependencyProperty.Register("CustomPeriodVisibility",
                                        typeof(Visibility),
                                        typeof(PeriodSelector),
                                        new PropertyMetadata(Visibility.Visible,
                                                             ElementInvalidator.
                                                                PropertyChanged_InvalidateMeasureArrangeVisual)
                );

        /// <summary>
        /// Gets the StockChart that is controlled by this period selector
        /// </summary>
        public StockChart StockChart
        {
            get { return _stockChart; }
            internal set
            {
                // The precision binding and the text box bindings are redone every time a chart is
                // assigned. A change in the data set's precision then flows through DataPrecision
                // into the calculated format.
                _stockChart = value;

                //Bind the calculated display format of the custom period textboxes to the DataPrecision of the stock chart main data set
                Binding dataPrecisionBinding = new Binding();
                dataPrecisionBinding.Source = _stockChart;
                dataPrecisionBinding.Path = new PropertyPath("MainDataSet.DataPrecision");
                // The binding overwrites any value set locally, which is why DataPrecision should
                // not be set by hand.
                this.SetBinding(DataPrecisionProperty, dataPrecisionBinding);
                SetTextBoxBindings();
            }
        }

        public event EventHandler<DateChangeCompletedEventArgs> PresetPeriodChangeCompleted;

        protected virtual void OnPresetPeriodChangeCompleted(object sender, DateChangeCompletedEventArgs e)
        {
            // The handler is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot leave a null delegate.
            var handler = PresetPeriodChangeCompleted;
            if (handler != null) handler(sender, e);
        }

        public string CustomPeriodLabelText
        {
            get { return (string)GetValue(CustomPeriodLabelTextProperty); }
            set { SetValue(CustomPeriodLabelTextProperty, value); }
        }

        public static readonly DependencyProperty CustomPeriodLabelTextProperty =
            DependencyProperty.Register("CustomPeriodLabelText",
                                        typeof(string),
                                        typeof(PeriodSelector),
                                        new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

        public string PresetPeriodLabelText
        {
            get { return (string)GetValue(PresetPeriodLabelTextProperty); }
            set { SetValue(PresetPeriodLabelTextProperty, value); }
        }

        public static readonly DependencyProperty PresetPeriodLabelTextProperty =
            DependencyProperty.Register("PresetPeriodLabelText",
                                        typeof(string),
                                        typeof(PeriodSelector),
                                        new PropertyMetadata(null, ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

    }
}
