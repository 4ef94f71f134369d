/*
 * Range selector drawn on a Canvas: the control's Canvas.Left and Width mark the span between
 * SelectedStartDate and SelectedEndDate, turned into pixels by the parent Scroller. Two template
 * shapes act as handles that drag each end on its own. Dragging the body shifts the whole window
 * by whole items of the current grouping, and a double click resets it to the chart's full date
 * range. Both date properties run through change callbacks that place the control and push
 * out-of-range values back inside the chart range. Writing a clamped value runs the callbacks
 * again with that value.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using AlvaTro.Windows.Stock.Data;
using AlvaTro.Windows.Stock.Util;


namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    ///     Draws a thumb
    /// </summary>
    [TemplatePart(Name = "PART_StartThumb", Type = typeof (Image)),
     TemplatePart(Name = "PART_EndThumb", Type = typeof (Image))]
    public class Thumb : Control
    {
        #region Fields

        /// <summary>
        /// Handle shapes from the template. The _startThumb width also serves as the half-width
        /// offset for both ends in the layout math, and a null _startThumb means the template is
        /// not applied yet, so layout is skipped.
        /// </summary>
        private Shape _startThumb, _endThumb;
        /// <summary>
        /// Hold the result of CaptureMouse, so a move changes a date only while that handle really
        /// owns the mouse.
        /// </summary>
        private bool _endThumbIsMouseCaptured, _startThumbIsMouseCaptured;
        /// <summary>
        /// Canvas X of the last body-drag point that changed the start date. It advances only when
        /// the date changes, so small moves add up until they reach another item.
        /// </summary>
        private double _prevPosition;
        private bool _isMouseCaptured;

        #endregion

        public Thumb()
        {
            // Selects the default style for this type, whose template must supply the
            // PART_StartThumb and PART_EndThumb shapes that SetParts reads.
            DefaultStyleKey = typeof (Thumb);
        }

        /// <summary>
        ///     Gets parent scroller
        /// </summary>
        public Scroller Scroller { get; internal set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            SetParts();
        }

        private void SetParts()
        {
            // Both parts must exist and be Shape elements; otherwise the cast or the event hookup
            // throws while the template is applied.
            _startThumb = (Shape) TreeHelper.TemplateFindName("PART_StartThumb", this);
            _startThumb.MouseLeftButtonDown += _startThumb_MouseDown;
            _startThumb.MouseMove += _startThumb_MouseMove;
            _startThumb.MouseLeftButtonUp += _startThumb_MouseUp;
            _endThumb = (Shape) TreeHelper.TemplateFindName("PART_EndThumb", this);
            _endThumb.MouseLeftButtonDown += _endThumb_MouseDown;
            _endThumb.MouseMove += _endThumb_MouseMove;
            _endThumb.MouseLeftButtonUp += _endThumb_MouseUp;
        }

        private void _endThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _endThumbIsMouseCaptured = _endThumb.CaptureMouse();
            // Marking the event handled stops it from bubbling up to this control's
            // OnMouseLeftButtonDown, which would start a body drag as well.
            e.Handled = true;
            Scroller.StartDragging();
        }

        private void _endThumb_MouseMove(object sender, MouseEventArgs e)
        {
            if (_endThumbIsMouseCaptured)
            {
                // The pointer X in the parent Canvas becomes a date through the Scroller; the
                // property callback then clamps it and resizes the control.
                SelectedEndDate = Scroller.GetValueByCoordinate(e.GetPosition((Canvas) (Parent)).X);
                e.Handled = true;
            }
        }


        private void _endThumb_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Each handle drag pairs Scroller.StartDragging on button down with EndDragging here.
            _endThumb.ReleaseMouseCapture();
            _endThumbIsMouseCaptured = false;
            e.Handled = true;
            Scroller.EndDragging();
        }


        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            // The chart flag stays true while both dates are written and is cleared afterwards.
            Scroller.StockChart.IsDateChangeInProgress = true;
            SelectedStartDate = Scroller.Chart.StartDate;
            SelectedEndDate = Scroller.Chart.EndDate;
            Scroller.StockChart.IsDateChangeInProgress = false;
        }

        private void _startThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _startThumbIsMouseCaptured = _startThumb.CaptureMouse();
            e.Handled = true;
            Scroller.StartDragging();
        }

        private void _startThumb_MouseMove(object sender, MouseEventArgs e)
        {
            if (_startThumbIsMouseCaptured)
            {
                SelectedStartDate = Scroller.GetValueByCoordinate(e.GetPosition((Canvas) (Parent)).X);
                e.Handled = true;
            }
        }

        private void _startThumb_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _startThumb.ReleaseMouseCapture();
            _startThumbIsMouseCaptured = false;
            e.Handled = true;
            Scroller.EndDragging();
        }


        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Records where the body drag starts, in the same parent Canvas coordinates that
            // OnMouseMove measures against.
            _prevPosition  = e.GetPosition((Canvas) (Parent)).X;
            _isMouseCaptured = CaptureMouse();
            Scroller.StartDragging();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
            _isMouseCaptured = false;
            Scroller.EndDragging();
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isMouseCaptured)
            {
                var currentPosition = e.GetPosition((Canvas)(Parent)).X;
                // Left plus half the start handle width is the current start's coordinate, the
                // inverse of ArrangeStartDate; adding the pointer delta gives the target. Example:
                // Left 95 with a 10 px handle and a 20 px move right gives coordinate 120, mapped
                // back to a date.
                var newStartDate =
                    Scroller.GetValueByCoordinate((double)GetValue(Canvas.LeftProperty) + _startThumb.Width / 2 +
                                                (currentPosition - _prevPosition));
                if (newStartDate != SelectedStartDate)
                {
                    Scroller.StockChart.IsDateChangeInProgress = true;
                          // The target date is looked up among the aggregated items of the current
                          // grouping interval by exact date match.
                          var ag = Scroller.StockChart.MainDataSet.AggregateData[Scroller.StockChart.CurrentGroupingInterval];
                        var index = ag.Items.IndexOf(ag.Items.First(f => f.Date == newStartDate));
                        var visibleCount = Scroller.StockChart.VisibleItemCount;
                        // Keeps a full window of VisibleItemCount items. With 100 items and 20
                        // visible, an index of 85 becomes 80, so the end lands on item 99.
                        if (index + visibleCount >= ag.Items.Count)
                        {
                            index = ag.Items.Count - visibleCount;
                            newStartDate = ag.Items[index].Date;
                        }

                        // A start past the old end would be clamped back onto it, so in that case
                        // the end moves first.
                        if (newStartDate > SelectedEndDate)
                            SelectedEndDate = ag.Items[index + visibleCount - 1].Date;
                        SelectedStartDate = newStartDate;
                        // The end is always set from the index, so the window keeps its item count
                        // instead of being stretched or shrunk.
                        SelectedEndDate = ag.Items[index + visibleCount - 1].Date;
                    
                  
                    Scroller.StockChart.IsDateChangeInProgress = false;
                    // Updated only when the date changed, so sub-item moves keep adding up against
                    // the old point.
                    _prevPosition = currentPosition;
                }
            }
        }

        #region SelectedStartDate

        /// <summary>
        /// The default DateTime.MinValue marks an unset start, which ArrangeDates skips.
        /// </summary>
        public static readonly DependencyProperty SelectedStartDateProperty =
            DependencyProperty.Register("SelectedStartDate", typeof (DateTime), typeof (Thumb),
                                        new PropertyMetadata(DateTime.MinValue, SelectedStartDateProperty_Changed));

        [Category("Data")]
        public DateTime SelectedStartDate
        {
            get { return (DateTime) GetValue(SelectedStartDateProperty); }
            set { SetValue(SelectedStartDateProperty, value); }
        }

        private void ArrangeStartDate(DateTime value)
        {
            if (_startThumb != null)
            {
                if (value >= Scroller.Chart.StartDate)
                {
                    if (value <= SelectedEndDate)
                    {
                        // Centers the start handle on the date's coordinate. The end is arranged
                        // again because the width is measured from this left edge.
                        double left = Scroller.GetCoordinateByValue(value) - _startThumb.Width/2;
                        SetValue(Canvas.LeftProperty, left);
                        ArrangeEndDate(SelectedEndDate);
                    }
                    else
                    {
                        // For a start past the end: if the end is still before the chart, the end
                        // moves to the chart end; otherwise the start snaps onto the end. Either
                        // assignment re-enters the callbacks.
                        if (SelectedEndDate < Scroller.Chart.StartDate)
                            SelectedEndDate = Scroller.Chart.EndDate;
                        else
                            SelectedStartDate = SelectedEndDate;
                    }
                }
                else
                    SelectedStartDate = Scroller.Chart.StartDate;
            }
        }

        private static void SelectedStartDateProperty_Changed(DependencyObject d,
                                                              DependencyPropertyChangedEventArgs e)
        {
            var t = d as Thumb;
            // The cast holds because the property is registered on Thumb.
            t.ArrangeStartDate((DateTime) e.NewValue);
            ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual(d, e);
        }

        #endregion

        #region SelectedEndDate

        /// <summary>
        /// The default DateTime.MaxValue marks an unset end, which ArrangeDates skips.
        /// </summary>
        public static readonly DependencyProperty SelectedEndDateProperty =
            DependencyProperty.Register("SelectedEndDate", typeof (DateTime), typeof (Thumb),
                                        new PropertyMetadata(DateTime.MaxValue, SelectedEndDateProperty_Changed));

        [Category("Data")]
        public DateTime SelectedEndDate
        {
            get { return (DateTime) GetValue(SelectedEndDateProperty); }
            set { SetValue(SelectedEndDateProperty, value); }
        }

        private void ArrangeEndDate(DateTime value)
        {
            if (_startThumb != null)
            {
                if (value <= Scroller.Chart.EndDate)
                {
                    if (value >= SelectedStartDate)
                    {
                        // Width runs from the left edge to the end coordinate plus half a handle.
                        // Example: start at 100 and end at 300 with a 10 px handle give Left 95
                        // and width 300 - 95 + 5 = 210, ending at 305. A negative result becomes
                        // 0.
                        double width = Scroller.GetCoordinateByValue(value) - (double) GetValue(Canvas.LeftProperty) +
                                       _startThumb.Width/2;
                        Width = width >0 ? width : 0;
                    }
                    else
                    {
                        // Mirror of the start rule. If the start lies past the chart, the start
                        // resets to the chart start; otherwise the end snaps onto the start.
                        if (SelectedStartDate > Scroller.Chart.EndDate)
                            SelectedStartDate = Scroller.Chart.StartDate;
                        else
                            SelectedEndDate = SelectedStartDate;
                    }
                }
                else
                    SelectedEndDate = Scroller.Chart.EndDate;
            }
        }

        private static void SelectedEndDateProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var t = d as Thumb;
            t.ArrangeEndDate((DateTime) e.NewValue);
            ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual(d, e);

        }

        #endregion

        /// <summary>
        /// Re-places the control from its current dates through the same clamping as the callbacks,
        /// leaving a date still at its default alone.
        /// </summary>
        public void ArrangeDates()
        {
            if (SelectedStartDate > DateTime.MinValue)
                ArrangeStartDate(SelectedStartDate);
            if (SelectedEndDate < DateTime.MaxValue)
                ArrangeEndDate(SelectedEndDate);
        }

        #region ThumbsVisibility

        /// <summary>
        /// Defaults to Collapsed; a change only invalidates measure, arrange and rendering.
        /// </summary>
        public static readonly DependencyProperty ThumbsVisibilityProperty =
            DependencyProperty.Register("ThumbsVisibility", typeof (Visibility), typeof (Thumb),
                                        new PropertyMetadata(Visibility.Collapsed,
                                                             ElementInvalidator.PropertyChanged_InvalidateMeasureArrangeVisual));

        public Visibility ThumbsVisibility
        {
            get { return (Visibility) GetValue(ThumbsVisibilityProperty); }
            set { SetValue(ThumbsVisibilityProperty, value); }
        }

        #endregion
    }
}
