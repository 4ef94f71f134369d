/*
 * Keeps the bid and ask prices of recent ticks in two parallel lists and draws them as lines on a
 * dark background. They are scaled to a vertical range that is tracked separately from the lists.
 * AddValue appends, trims to MaxValuesCount and only ever widens the range; AdjustAxis recomputes
 * it from what is kept. OnRender adds ShowAlways lines and a margin to that range, maps prices to
 * pixels, then draws asks, bids, the latest bid label and the horizontal lines. Line setters and
 * collection changes both call InvalidateVisual, so edits redraw without further wiring.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FxLite.Terminal.Controls
{
    // Live tick chart: the bid and ask of the last MaxValuesCount ticks, plus labelled horizontal lines.
    public class TickChart : Control
    {
        public enum HorizontalLineValueDrawStyle { None, AboveLineAtRight, BelowLineAtRight }
        public enum HorizontalLineHeaderDrawStyle { None, AboveLineAtLeft, BelowLineAtLeft }

        /// <summary>
        /// Every setter raises Changed even when the new value equals the old one, so each
        /// assignment triggers a redraw.
        /// </summary>
        public class HorizontalLine
        {
            bool _showAlways;
            Brush _stroke = Brushes.Gray;
            double _strokeThickness = 1, _value, _valueFontSize = 12, _headerFontSize = 12;
            HorizontalLineValueDrawStyle _valueDrawStyle;
            HorizontalLineHeaderDrawStyle _headerDrawStyle;
            string _header;

            internal event EventHandler Changed;
            void Set<T>(ref T field, T value)
            {
                field = value;
                EventHandler changed = Changed;
                if (changed != null)
                    changed(this, EventArgs.Empty);
            }

            // A line shown always widens the axis to its value; any other line shows only inside the axis.
            public bool ShowAlways { get { return _showAlways; } set { Set(ref _showAlways, value); } }
            public Brush Stroke { get { return _stroke; } set { Set(ref _stroke, value); } }
            public double StrokeThickness { get { return _strokeThickness; } set { Set(ref _strokeThickness, value); } }
            public double Value { get { return _value; } set { Set(ref _value, value); } }
            public double ValueFontSize { get { return _valueFontSize; } set { Set(ref _valueFontSize, value); } }
            public HorizontalLineValueDrawStyle ValueDrawStyle { get { return _valueDrawStyle; } set { Set(ref _valueDrawStyle, value); } }
            public string Header { get { return _header; } set { Set(ref _header, value); } }
            public double HeaderFontSize { get { return _headerFontSize; } set { Set(ref _headerFontSize, value); } }
            public HorizontalLineHeaderDrawStyle HeaderDrawStyle { get { return _headerDrawStyle; } set { Set(ref _headerDrawStyle, value); } }
        }

        /// <summary>
        /// Always the same length; index i in both lists is the same tick, oldest first.
        /// </summary>
        readonly List<double> _bids = new List<double>(), _asks = new List<double>();
        /// <summary>
        /// Starts inverted so that the first Widen sets both ends to that value.
        /// </summary>
        double _axisMin = double.MaxValue, _axisMax = double.MinValue;
        int _maxValuesCount = 100, _valuesPrecision = 5;

        public TickChart()
        {
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            HorizontalLines = new ObservableCollection<HorizontalLine>();
            HorizontalLines.CollectionChanged += (s, e) =>
            {
                // Only added lines are subscribed. NewItems is null after Clear, which just
                // redraws.
                if (e.NewItems != null)
                    foreach (HorizontalLine line in e.NewItems) line.Changed += (s2, e2) => InvalidateVisual();
                InvalidateVisual();
            };
        }

        public ObservableCollection<HorizontalLine> HorizontalLines { get; private set; }
        /// <summary>
        /// Setting it neither trims nor redraws; the lists shrink on the next AddValue.
        /// </summary>
        public int MaxValuesCount { get { return _maxValuesCount; } set { _maxValuesCount = value; } }
        public int ValuesPrecision { get { return _valuesPrecision; } set { _valuesPrecision = value; } }

        // Highest value kept (0 while empty).
        public double MaxValue { get { return _bids.Concat(_asks).DefaultIfEmpty().Max(); } }

        // Adds a tick, drops the oldest beyond MaxValuesCount and widens the axis to the new prices.
        public void AddValue(double bid, double ask)
        {
            _bids.Add(bid);
            _asks.Add(ask);
            // With the default 100, the 101st tick gives over 1 and drops the oldest. After the
            // limit is lowered to 50, the next tick drops 51 at once.
            int over = _bids.Count - MaxValuesCount;
            if (over > 0)
            {
                _bids.RemoveRange(0, over);
                _asks.RemoveRange(0, over);
            }
            // Only widens: a price that has left the lists still holds the range until AdjustAxis
            // runs.
            Widen(bid);
            Widen(ask);
            InvalidateVisual();
        }

        // Fits the axis to the values kept, so it narrows again once old ticks have dropped out.
        public void AdjustAxis()
        {
            _axisMin = double.MaxValue;
            _axisMax = double.MinValue;
            foreach (double v in _bids.Concat(_asks)) Widen(v);
            InvalidateVisual();
        }

        void Widen(double v)
        {
            _axisMin = Math.Min(_axisMin, v);
            _axisMax = Math.Max(_axisMax, v);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            dc.DrawRectangle(Background, null, new Rect(0, 0, w, h));
            // The background is painted first, so an empty or zero-sized chart still shows it. The
            // checks also keep DrawSeries from reading values[0] of an empty list.
            if (_bids.Count == 0 || w <= 0 || h <= 0) return;

            double lo = _axisMin, hi = _axisMax;
            foreach (HorizontalLine line in HorizontalLines.Where(l => l.ShowAlways))
            {
                lo = Math.Min(lo, line.Value);
                hi = Math.Max(hi, line.Value);
            }
            // A margin keeps the extremes off the edges; a flat series gets a few points around it.
            double pad = Math.Max((hi - lo) * 0.1, 5 * Math.Pow(10, -ValuesPrecision));
            lo -= pad;
            hi += pad;
            // Maps hi to the top at y = 0 and lo to the bottom at y = h, since screen y grows
            // downward.
            Func<double, double> y = v => (hi - v) / (hi - lo) * h;
            // Spacing is fixed by MaxValuesCount, so a half-filled chart grows from the left: a
            // width of 400 and 101 slots give 4 pixels per tick. Taking the larger of count and
            // limit keeps every point inside after the limit is lowered. Max with 1 avoids
            // dividing by zero.
            double step = w / Math.Max(1, Math.Max(_bids.Count, MaxValuesCount) - 1);

            // Asks are drawn first so the thicker bid line lies over them.
            DrawSeries(dc, _asks, new Pen(Brushes.IndianRed, 1), y, step);
            DrawSeries(dc, _bids, new Pen(Brushes.DeepSkyBlue, 1.5), y, step);
            string format = "F" + ValuesPrecision;
            FormattedText last = Text(_bids[_bids.Count - 1].ToString(format), 11, Brushes.DeepSkyBlue);
            // The label sits just right of the last bid, pulled left to stay inside the width.
            dc.DrawText(last, new Point(Math.Min((_bids.Count - 1) * step + 4, w - last.Width), y(_bids[_bids.Count - 1]) - last.Height / 2));

            foreach (HorizontalLine line in HorizontalLines)
            {
                double ly = y(line.Value);
                // Lines outside the scaled range are skipped; ShowAlways lines never are, because
                // the range was widened to include them.
                if (ly < 0 || ly > h) continue;
                dc.DrawLine(new Pen(line.Stroke, line.StrokeThickness), new Point(0, ly), new Point(w, ly));
                if (line.ValueDrawStyle != HorizontalLineValueDrawStyle.None)
                {
                    FormattedText t = Text(line.Value.ToString(format), line.ValueFontSize, line.Stroke);
                    // Above places the text's top one text height over the line; below puts its
                    // top on the line.
                    dc.DrawText(t, new Point(w - t.Width - 2, line.ValueDrawStyle == HorizontalLineValueDrawStyle.AboveLineAtRight ? ly - t.Height : ly));
                }
                if (line.HeaderDrawStyle != HorizontalLineHeaderDrawStyle.None && !string.IsNullOrEmpty(line.Header))
                {
                    FormattedText t = Text(line.Header, line.HeaderFontSize, line.Stroke);
                    dc.DrawText(t, new Point(2, line.HeaderDrawStyle == HorizontalLineHeaderDrawStyle.AboveLineAtLeft ? ly - t.Height : ly));
                }
            }
        }

        static void DrawSeries(DrawingContext dc, List<double> values, Pen pen, Func<double, double> y, double step)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(0, y(values[0])), false, false);
                for (int i = 1; i < values.Count; i++) ctx.LineTo(new Point(i * step, y(values[i])), true, false);
            }
            dc.DrawGeometry(null, pen, geometry);
        }

        FormattedText Text(string text, double size, Brush brush)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
    }
}
