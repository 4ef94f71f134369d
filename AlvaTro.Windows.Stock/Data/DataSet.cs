/*
 * Holds one price series for a WPF stock chart and turns it into per-interval summaries for
 * drawing. Items come either from the Items collection (also filled by child elements in XAML) or
 * from ItemsSource, read through the member path properties. Changes to the source, the paths or
 * Items only mark cached data stale, and InvalidateData also asks the owning chart to refresh.
 * Reading AggregateData while stale runs ProcessItems, which rebuilds items if needed, sorts them
 * by date, builds one AggregateDataSet per grouping interval, sets DataPrecision, StartDate and
 * EndDate, then notifies the chart. The brush, visibility and selection properties pass their
 * changes on to the StockChart that owns this set.
 */
namespace AlvaTro.Windows.Stock.Data {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Windows.Media;
	using System.Windows.Markup;
	using AlvaTro.Windows.Stock.Util;

	/// <summary>
	/// Child elements declared inside a DataSet in XAML are added to Items.
	/// </summary>
	[ContentProperty("Items")]
	public class DataSet : FrameworkElement, INotifyPropertyChanged {
		public DataSet() {
			// Direct edits to Items mark the aggregates stale. This includes the Clear and Add
			// calls made by ProcessDataBoundItems.
			_items.CollectionChanged += _items_CollectionChanged;
		}

		private void _items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			// Only the aggregate flag is set, because Items itself is already current; nothing is
			// rebuilt until AggregateData is next read.
			_aggregateDataInvalid = true;
			NotifyPropertyChanged("Items");
		}

		#region StockChart

		private StockChart _stockChart;

		public StockChart StockChart {
			get { return _stockChart; }
			// When the chart is detached with null, CalculatedBrush keeps whatever value it last
			// had.
			internal set {
				_stockChart = value;
				if (_stockChart != null) {
					// Attaching a chart gives CalculatedBrush the brush the chart supplies for
					// this set.
					SetValue(CalculatedBrushProperty, _stockChart.GetDataSetBrush(this));
				}
			}
		}

		#endregion

		#region ID

		[Category("Data")]
		public string ID {
			get { return (string)GetValue(IDProperty); }
			set { SetValue(IDProperty, value); }
		}

		/// <summary>
		/// ID, Title, ShortTitle and Description have no change callbacks, so editing them never
		/// invalidates data or notifies the chart.
		/// </summary>
		public static readonly DependencyProperty IDProperty =
			 DependencyProperty.Register("ID", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty)
			 );

		#endregion

		#region Title

		public string Title {
			get { return (string)GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

		public static readonly DependencyProperty TitleProperty =
			 DependencyProperty.Register("Title", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty)
			 );

		#endregion

		#region ShortTitle

		public string ShortTitle {
			get { return (string)GetValue(ShortTitleProperty); }
			set { SetValue(ShortTitleProperty, value); }
		}

		public static readonly DependencyProperty ShortTitleProperty =
			 DependencyProperty.Register("ShortTitle", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty)
			 );

		#endregion

		#region Description

		public string Description {
			get { return (string)GetValue(DescriptionProperty); }
			set { SetValue(DescriptionProperty, value); }
		}

		public static readonly DependencyProperty DescriptionProperty =
			 DependencyProperty.Register("Description", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty)
			 );

		#endregion

		#region Brush

		[Category("Appearance")]
		public Brush Brush {
			get { return (Brush)GetValue(BrushProperty); }
			set { SetValue(BrushProperty, value); }
		}

		public static readonly DependencyProperty BrushProperty =
			 DependencyProperty.Register("Brush", typeof(Brush), typeof(DataSet),
				new PropertyMetadata(null, BrushProperty_Changed)
			 );

		/// <summary>
		/// An explicit Brush goes straight into CalculatedBrush. Clearing Brush falls back to the
		/// chart's brush, and with no chart attached CalculatedBrush keeps its old value.
		/// </summary>
		private static void BrushProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var ds = (DataSet)d;
			if (e.NewValue != null) {
				ds.SetValue(CalculatedBrushProperty, (Brush)e.NewValue);
			} else if (ds.StockChart != null) {
				ds.SetValue(CalculatedBrushProperty, ds.StockChart.GetDataSetBrush(ds));
			}
		}

		#endregion

		#region CalculatedBrush

		/// <summary>
		/// There is no setter here; the value changes only through the SetValue calls in the Brush
		/// callback and the StockChart setter.
		/// </summary>
		public Brush CalculatedBrush {
			get { return (Brush)GetValue(CalculatedBrushProperty); }
		}

		public static readonly DependencyProperty CalculatedBrushProperty =
			 DependencyProperty.Register("CalculatedBrush", typeof(Brush), typeof(DataSet),
				new PropertyMetadata(null)
			 );


		#endregion

		#region IsVisibleInMainDataSetSelector

		[Category("Behavior")]
		public bool IsVisibleInMainDataSetSelector {
			get { return (bool)GetValue(IsVisibleInMainDataSetSelectorProperty); }
			set { SetValue(IsVisibleInMainDataSetSelectorProperty, value); }
		}

		public static readonly DependencyProperty IsVisibleInMainDataSetSelectorProperty =
			 DependencyProperty.Register("IsVisibleInMainDataSetSelector", typeof(bool), typeof(DataSet),
				new PropertyMetadata(true, IsVisibleInMainDataSetSelectorProperty_Changed)
			 );

		/// <summary>
		/// The chart is asked to rebuild its main selector list. Without a chart the new value is
		/// only stored.
		/// </summary>
		private static void IsVisibleInMainDataSetSelectorProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var ds = (DataSet)d;
			if (ds.StockChart != null) {
				ds.StockChart.SetMainDataSets();
			}
		}

		#endregion

		#region IsVisibleInCompareDataSetSelector

		[Category("Behavior")]
		public bool IsVisibleInCompareDataSetSelector {
			get { return (bool)GetValue(IsVisibleInCompareDataSetSelectorProperty); }
			set { SetValue(IsVisibleInCompareDataSetSelectorProperty, value); }
		}

		public static readonly DependencyProperty IsVisibleInCompareDataSetSelectorProperty =
			 DependencyProperty.Register("IsVisibleInCompareDataSetSelector", typeof(bool), typeof(DataSet),
				new PropertyMetadata(true, IsVisibleInCompareDataSetSelectorProperty_Changed)
			 );

		/// <summary>
		/// Same pattern as the main selector, but it asks the chart to rebuild its comparison list.
		/// </summary>
		private static void IsVisibleInCompareDataSetSelectorProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var ds = (DataSet)d;
			if (ds.StockChart != null) {
				ds.StockChart.SetComparisonDataSets();
			}
		}

		#endregion

		#region IsSelectedForComparison

		[Category("Behavior")]
		public bool IsSelectedForComparison {
			get { return (bool)GetValue(IsSelectedForComparisonProperty); }
			set { SetValue(IsSelectedForComparisonProperty, value); }
		}

		public static readonly DependencyProperty IsSelectedForComparisonProperty =
			 DependencyProperty.Register("IsSelectedForComparison", typeof(bool), typeof(DataSet),
				new PropertyMetadata(false, IsSelectedForComparisonProperty_Changed)
			 );

		/// <summary>
		/// Selecting or deselecting this set makes the chart reprocess its comparison charts.
		/// </summary>
		private static void IsSelectedForComparisonProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var ds = (DataSet)d;
			if (ds.StockChart != null) {
				ds.StockChart.ProcessComparisonCharts();
			}
		}

		#endregion

		#region Items

		/// <summary>
		/// The collection instance never changes because Items has no setter, so the constructor's
		/// subscription stays attached for the object's lifetime.
		/// </summary>
		private ObservableCollection<DataItem> _items = new ObservableCollection<DataItem>();

		public ObservableCollection<DataItem> Items {
			get { return _items; }
		}

		#endregion

		#region InvalidateData

		/// <summary>
		/// Setting both flags makes the next AggregateData read re-read ItemsSource and rebuild
		/// every aggregate. The chart refresh runs at once when a chart is attached.
		/// </summary>
		public void InvalidateData() {
			_itemsInvalid = true;
			_aggregateDataInvalid = true;
			if (StockChart != null) StockChart.Refresh();
		}

		#endregion

		#region ItemsSource

		/// <summary>
		/// The old source is unsubscribed so its later changes no longer invalidate this set. Plain
		/// IEnumerable sources are read when processed, but their later changes go unnoticed unless
		/// InvalidateData is called.
		/// </summary>
		private static void ItemsSourceProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var ds = (DataSet)d;
			if (e.OldValue is INotifyCollectionChanged) {
				var incc = e.OldValue as INotifyCollectionChanged;
				if (incc != null)
					incc.CollectionChanged -= ds.ItemsSourceCollection_CollectionChanged;
			}
			if (e.NewValue is INotifyCollectionChanged) {
				var incc = e.NewValue as INotifyCollectionChanged;
				if (incc != null)
					incc.CollectionChanged += ds.ItemsSourceCollection_CollectionChanged;
			}
			// This runs even when the new value is null. With ItemsSource null, ProcessItems
			// leaves Items as it was and just re-aggregates it.
			ds.InvalidateData();
		}

		void ItemsSourceCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			InvalidateData();
		}

		[Category("Data")]
		public IEnumerable ItemsSource {
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public static readonly DependencyProperty ItemsSourceProperty =
			 DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(DataSet),
				new PropertyMetadata(null, ItemsSourceProperty_Changed)
			 );

		#endregion

		#region DateMemberPath, ValueMemberPath, VolumeMemberPath

		/// <summary>
		/// All seven member path properties share this callback, so changing any path forces a full
		/// re-read.
		/// </summary>
		private static void BindingRelated_PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var ds = (DataSet)d;
			ds.InvalidateData();
		}

		[Category("Data")]
		public string DateMemberPath {
			get { return (string)GetValue(DateMemberPathProperty); }
			set { SetValue(DateMemberPathProperty, value); }
		}

		public static readonly DependencyProperty DateMemberPathProperty =
			 DependencyProperty.Register("DateMemberPath", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty, BindingRelated_PropertyChanged)
			 );

		[Category("Data")]
		public string OpenMemberPath {
			get { return (string)GetValue(OpenMemberPathProperty); }
			set { SetValue(OpenMemberPathProperty, value); }
		}

		public static readonly DependencyProperty OpenMemberPathProperty =
			 DependencyProperty.Register("OpenMemberPath", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty, BindingRelated_PropertyChanged)
			 );

		[Category("Data")]
		public string HighMemberPath {
			get { return (string)GetValue(HighMemberPathProperty); }
			set { SetValue(HighMemberPathProperty, value); }
		}

		public static readonly DependencyProperty HighMemberPathProperty =
			 DependencyProperty.Register("HighMemberPath", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty, BindingRelated_PropertyChanged)
			 );

		[Category("Data")]
		public string LowMemberPath {
			get { return (string)GetValue(LowMemberPathProperty); }
			set { SetValue(LowMemberPathProperty, value); }
		}

		public static readonly DependencyProperty LowMemberPathProperty =
			 DependencyProperty.Register("LowMemberPath", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty, BindingRelated_PropertyChanged)
			 );

		[Category("Data")]
		public string CloseMemberPath {
			get { return (string)GetValue(CloseMemberPathProperty); }
			set { SetValue(CloseMemberPathProperty, value); }
		}

		public static readonly DependencyProperty CloseMemberPathProperty =
			 DependencyProperty.Register("CloseMemberPath", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty, BindingRelated_PropertyChanged)
			 );

		[Category("Data")]
		public string ValueMemberPath {
			get { return (string)GetValue(ValueMemberPathProperty); }
			set { SetValue(ValueMemberPathProperty, value); }
		}

		public static readonly DependencyProperty ValueMemberPathProperty =
			 DependencyProperty.Register("ValueMemberPath", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty, BindingRelated_PropertyChanged)
			 );

		[Category("Data")]
		public string VolumeMemberPath {
			get { return (string)GetValue(VolumeMemberPathProperty); }
			set { SetValue(VolumeMemberPathProperty, value); }
		}

		public static readonly DependencyProperty VolumeMemberPathProperty =
			 DependencyProperty.Register("VolumeMemberPath", typeof(string), typeof(DataSet),
				new PropertyMetadata(string.Empty, BindingRelated_PropertyChanged)
			 );

		#endregion

		#region StartDate

		/// <summary>
		/// ProcessItems overwrites StartDate and EndDate with the Raw aggregate's range. Setting
		/// them has no callback and no effect on the aggregates.
		/// </summary>
		[Category("Data")]
		public DateTime StartDate {
			get { return (DateTime)GetValue(StartDateProperty); }
			set { SetValue(StartDateProperty, value); }
		}

		public static readonly DependencyProperty StartDateProperty =
			 DependencyProperty.Register("StartDate", typeof(DateTime), typeof(DataSet),
				new PropertyMetadata(DateTime.MinValue)
			 );

		#endregion

		#region EndDate

		[Category("Data")]
		public DateTime EndDate {
			get { return (DateTime)GetValue(EndDateProperty); }
			set { SetValue(EndDateProperty, value); }
		}

		public static readonly DependencyProperty EndDateProperty =
			 DependencyProperty.Register("EndDate", typeof(DateTime), typeof(DataSet),
				new PropertyMetadata(DateTime.MaxValue)
			 );

		#endregion

		#region DataPrecision

		/// <summary>
		/// Read-only from outside; SetDataPrecision sets it after each rebuild.
		/// </summary>
		public DataGroupingInterval DataPrecision {
			get { return (DataGroupingInterval)GetValue(DataPrecisionProperty); }
		}

		public static readonly DependencyProperty DataPrecisionProperty =
			 DependencyProperty.Register("DataPrecision", typeof(DataGroupingInterval), typeof(DataSet),
				new PropertyMetadata(DataGroupingInterval.Raw)
			 );

		/// <summary>
		/// Finds the smallest non-zero gap between neighbouring items in _orderedItems, so it must
		/// run after that list is sorted. For items at 09:00, 09:00, 09:05 and 10:00 the gaps are 0
		/// (skipped), 5 and 55 minutes, giving Minute. With fewer than two items, or all on one
		/// date, the gap stays TimeSpan.MaxValue and the first branch picks Year.
		/// </summary>
		private void SetDataPrecision() {
			var minInterval = TimeSpan.MaxValue;
			for (int i = 1; i < _orderedItems.Count; ++i) {
				var ts = _orderedItems[i].Date - _orderedItems[i - 1].Date;
				if (ts != TimeSpan.Zero) {
					if (ts < minInterval)
						minInterval = ts;
				}
			}

			// The thresholds are checked from largest to smallest. A 31-day gap gives Month, but
			// exactly 30 days fails the "> 30" test and gives Day. A 12-hour gap gives Hour, and a
			// half-second gap gives Raw.
			if (minInterval.TotalDays > 365)
				SetValue(DataPrecisionProperty, DataGroupingInterval.Year);
			else if (minInterval.TotalDays > 90)
				SetValue(DataPrecisionProperty, DataGroupingInterval.Quarter);
			else if (minInterval.TotalDays > 30)
				SetValue(DataPrecisionProperty, DataGroupingInterval.Month);
			else if (minInterval.TotalDays >= 1)
				SetValue(DataPrecisionProperty, DataGroupingInterval.Day);
			else if (minInterval.TotalHours >= 1)
				SetValue(DataPrecisionProperty, DataGroupingInterval.Hour);
			else if (minInterval.TotalMinutes >= 1)
				SetValue(DataPrecisionProperty, DataGroupingInterval.Minute);
			else if (minInterval.TotalSeconds >= 1)
				SetValue(DataPrecisionProperty, DataGroupingInterval.Second);
			else
				SetValue(DataPrecisionProperty, DataGroupingInterval.Raw);


		}

		#endregion

		#region AggregateData

		/// <summary>
		/// Both flags start true, so the first read of AggregateData processes everything.
		/// </summary>
		private bool _itemsInvalid = true;
		private bool _aggregateDataInvalid = true;

		/// <summary>
		/// Stays null until ProcessItems first runs.
		/// </summary>
		private List<DataItem> _orderedItems;
		/// <summary>
		/// Holds one entry per interval from Raw to Year. It is cleared and refilled in place
		/// rather than replaced.
		/// </summary>
		private Dictionary<DataGroupingInterval, AggregateDataSet> _aggregateData = new Dictionary<DataGroupingInterval, AggregateDataSet>();

		/// <summary>
		/// Reads _orderedItems, so it may only be called after ProcessItems has sorted them.
		/// </summary>
		private AggregateDataSet GetAggregateDataSet(DataGroupingInterval groupingInterval) {
			var ads = new AggregateDataSet();
			ads.GroupingInterval = groupingInterval;

			if (groupingInterval != DataGroupingInterval.Raw) {
				// LINQ GroupBy keeps source order inside each group, so First and Last are the
				// earliest and latest items of each bucket. Groups are listed in the order their
				// first item appears. A group always has at least one item, so Average never sees
				// an empty sequence.
				var aggregatedItems = from di in _orderedItems
									group di by di.Date.GetGroupingDateTime(groupingInterval) into gr
									select new AggregateDataItem() {
										Date = gr.Key,
										Open = gr.First().Open,
										OpenSum = gr.Sum(f => f.Open),
										OpenAverage = gr.Average(f => f.Open),
										High = gr.Max(f => (Math.Max(Math.Max(f.Open, f.High), f.Close))),
										HighSum = gr.Sum(f => f.High),
										HighAverage = gr.Average(f => f.High),
										Low = gr.Min(f => (Math.Min(Math.Min(f.Open, f.Low), f.Close))),
										LowSum = gr.Sum(f => f.Low),
										LowAverage = gr.Average(f => f.Low),
										Close = gr.Last().Close,
										CloseSum = gr.Sum(f => f.Close),
										CloseAverage = gr.Average(f => f.Close),
										ValueOpen = gr.First().Value,
										ValueClose = gr.Last().Value,
										ValueLow = gr.Min(f => f.Value),
										ValueHigh = gr.Max(f => f.Value),
										ValueSum = gr.Sum(f => f.Value),
										ValueAverage = gr.Average(f => f.Value),
										VolumeOpen = gr.First().Volume,
										VolumeClose = gr.Last().Volume,
										VolumeLow = gr.Min(f => f.Volume),
										VolumeHigh = gr.Max(f => f.Volume),
										VolumeSum = gr.Sum(f => f.Volume),
										VolumeAverage = gr.Average(f => f.Volume),
									};
				// ToList runs the query once so later reads of Items do not re-group.
				ads.Items = aggregatedItems.ToList();
			} else {
				// At Raw precision each item becomes its own bucket, so every open, close, low,
				// high, sum and average variant equals the item's own value.
				var aggregatedItems = from di in _orderedItems
									select new AggregateDataItem() {
										Date = di.Date,
										Open = di.Open,
										OpenSum = di.Open,
										OpenAverage = di.Open,
										High = di.High,
										HighSum = di.High,
										HighAverage = di.High,
										Low = di.Low,
										LowSum = di.Low,
										LowAverage = di.Low,
										Close = di.Close,
										CloseSum = di.Close,
										CloseAverage = di.Close,
										ValueOpen = di.Value,
										ValueClose = di.Value,
										ValueLow = di.Value,
										ValueHigh = di.Value,
										ValueSum = di.Value,
										ValueAverage = di.Value,
										VolumeOpen = di.Volume,
										VolumeClose = di.Volume,
										VolumeLow = di.Volume,
										VolumeHigh = di.Volume,
										VolumeSum = di.Volume,
										VolumeAverage = di.Volume,
									};
				ads.Items = aggregatedItems.ToList();
			}
			// Called only after Items is assigned, since it works on the finished list.
			ads.SetDateIndices();

			return ads;
		}

		#endregion

		#region ProcessDataBoundItems

		/// <summary>
		/// Does nothing when ItemsSource is null. Otherwise it replaces all of Items, including any
		/// items added directly. A property whose path is empty keeps the default value of
		/// DataItem. The date is unboxed with a cast, so its member must hold a DateTime.
		/// </summary>
		public void ProcessDataBoundItems() {
			if (ItemsSource != null) {
				// Each Clear and Add raises CollectionChanged, which sets _aggregateDataInvalid
				// and raises PropertyChanged for Items once per item.
				_items.Clear();
				foreach (var item in ItemsSource) {
					var di = new DataItem();
					if (!string.IsNullOrEmpty(DateMemberPath)) {
						di.Date = (DateTime)DataBinder.Eval(item, DateMemberPath);
					}
					if (!string.IsNullOrEmpty(ValueMemberPath)) {
						di.Value = Convert.ToDouble(DataBinder.Eval(item, ValueMemberPath));
					}
					if (!string.IsNullOrEmpty(VolumeMemberPath)) {
						di.Volume = Convert.ToDouble(DataBinder.Eval(item, VolumeMemberPath));
					}
					if (!string.IsNullOrEmpty(OpenMemberPath)) {
						di.Open = Convert.ToDouble(DataBinder.Eval(item, OpenMemberPath));
					}
					if (!string.IsNullOrEmpty(HighMemberPath)) {
						di.High = Convert.ToDouble(DataBinder.Eval(item, HighMemberPath));
					}
					if (!string.IsNullOrEmpty(LowMemberPath)) {
						di.Low = Convert.ToDouble(DataBinder.Eval(item, LowMemberPath));
					}
					if (!string.IsNullOrEmpty(CloseMemberPath)) {
						di.Close = Convert.ToDouble(DataBinder.Eval(item, CloseMemberPath));
					}
					this._items.Add(di);
				}
				// Items now match the source, but the aggregates built from them are still stale.
				this._itemsInvalid = false;
				this._aggregateDataInvalid = true;
			}
		}

		#endregion

		#region ProcessItems

		/// <summary>
		/// Re-reads the bound source only when it is flagged, then always re-sorts and rebuilds all
		/// aggregates.
		/// </summary>
		public void ProcessItems() {
			if (_itemsInvalid) {
				if (ItemsSource != null) {
					ProcessDataBoundItems();
				}
			}

			// This must come after ProcessDataBoundItems, which sets the flag back to true. A read
			// of AggregateData later in this method, including from the chart calls, then returns
			// the dictionary being built instead of re-entering.
			this._aggregateDataInvalid = false;

			// OrderBy is stable, so items with equal dates keep their order from Items.
			this._orderedItems = Items.OrderBy(f => f.Date).ToList();

			_aggregateData.Clear();

			// Loops over every enum value numerically from Raw through Year, so any value in
			// between gets a set as well.
			for (var i = DataGroupingInterval.Raw; i <= DataGroupingInterval.Year; i++) {
				_aggregateData.Add(i, GetAggregateDataSet(i));
			}

			SetDataPrecision();

			// The overall date range is taken from the ungrouped Raw set.
			StartDate = _aggregateData[DataGroupingInterval.Raw].StartDate;
			EndDate = _aggregateData[DataGroupingInterval.Raw].EndDate;

			// Without a StockChart there is no chart to tell yet.
			if (StockChart != null) {
				// The grouping interval is invalidated before the refresh, so the redraw can pick
				// an interval that suits the new DataPrecision.
				StockChart.InvalidateGroupingInterval();
				StockChart.Refresh();
			}
		}

		#endregion

		#region AggregateData

		/// <summary>
		/// Rebuilds on demand when stale. Callers always receive the same dictionary instance,
		/// whose contents change with each rebuild.
		/// </summary>
		public Dictionary<DataGroupingInterval, AggregateDataSet> AggregateData {
			get {
				if (_aggregateDataInvalid) {
					ProcessItems();
				}
				return _aggregateData;
			}
		}

		#endregion

		#region PropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Only Items change notifications are raised here; the dependency properties notify
		/// through WPF's own mechanism.
		/// </summary>
		private void NotifyPropertyChanged(String info) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		#endregion

		#region Events

		/// <summary>
		/// Changes to Events do not mark any data stale and do not trigger a rebuild.
		/// </summary>
		private ObservableCollection<EventDataItem> _events = new ObservableCollection<EventDataItem>();

		public ObservableCollection<EventDataItem> Events {
			get { return _events; }
		}

		#endregion
	}
}
