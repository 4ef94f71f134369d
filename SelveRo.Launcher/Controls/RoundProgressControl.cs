/*
 * Draws a countdown ring directly in OnRender, with no template: a grey full-circle track, a blue
 * arc for the elapsed share, and centred bold text. Every property is registered with
 * AffectsRender, so setting any of them just schedules a new render.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelveRo.Launcher.Controls
{
    // Countdown ring: an arc for CurrentSeconds of TotalSeconds, with Text (or else the time left) in the middle.
    public class RoundProgressControl : Control
    {
        static DependencyProperty Register(string name, Type type, object defaultValue)
        {
            return DependencyProperty.Register(name, type, typeof(RoundProgressControl),
                new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
        }

        public static readonly DependencyProperty TotalSecondsProperty = Register("TotalSeconds", typeof(int), 0);
        public static readonly DependencyProperty CurrentSecondsProperty = Register("CurrentSeconds", typeof(int), 0);
        public static readonly DependencyProperty TextProperty = Register("Text", typeof(string), null);
        public static readonly DependencyProperty TextForegroundProperty = Register("TextForeground", typeof(Brush), Brushes.DarkGray);

        public int TotalSeconds { get { return (int)GetValue(TotalSecondsProperty); } set { SetValue(TotalSecondsProperty, value); } }
        public int CurrentSeconds { get { return (int)GetValue(CurrentSecondsProperty); } set { SetValue(CurrentSecondsProperty, value); } }
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public Brush TextForeground { get { return (Brush)GetValue(TextForegroundProperty); } set { SetValue(TextForegroundProperty, value); } }

        protected override void OnRender(DrawingContext dc)
        {
            // The ring is a tenth of the radius thick but never under 2; a 100 by 60 control gives
            // radius 30 and thickness 3.
            double radius = Math.Min(ActualWidth, ActualHeight) / 2, thickness = Math.Max(2, radius / 10);
            // A control too small for its ring draws nothing at all, text included.
            if (radius <= thickness) return;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // A pen is centred on its path, so the radius shrinks by half the thickness to keep
            // the stroke inside the bounds: 30 becomes 28.5.
            radius -= thickness / 2;
            dc.DrawEllipse(null, new Pen(Brushes.DimGray, thickness), center, radius, radius);

            var pen = new Pen(Brushes.DodgerBlue, thickness);
            // Share elapsed, clamped to 0..1: 15 of 60 seconds gives 0.25. A TotalSeconds of 0 or
            // less gives 0, and only the track is drawn.
            double part = TotalSeconds > 0 ? Math.Max(0, Math.Min(1, (double)CurrentSeconds / TotalSeconds)) : 0;
            if (part >= 1)
            {
                // A full share is drawn as an ellipse because an arc whose end equals its start
                // draws nothing.
                dc.DrawEllipse(null, pen, center, radius, radius);
            }
            else if (part > 0)
            {
                // Clockwise from twelve o'clock.
                double angle = part * 2 * Math.PI;
                var geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    ctx.BeginFigure(new Point(center.X, center.Y - radius), false, false);
                    // The end point comes from sine and negative cosine: 0.25 gives angle pi/2,
                    // the point at three o'clock. The large-arc flag is needed once the share
                    // passes a half.
                    ctx.ArcTo(new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle)),
                        new Size(radius, radius), 0, part > 0.5, SweepDirection.Clockwise, true, false);
                }
                dc.DrawGeometry(null, pen, geometry);
            }

            string text = Text;
            if (string.IsNullOrEmpty(text) && TotalSeconds > 0)
            {
                // Time left as m:ss: a total of 90 and a current of 15 leave 75, shown as 1:15. A
                // current past the total shows 0:00.
                int left = Math.Max(0, TotalSeconds - CurrentSeconds);
                text = string.Format("{0}:{1:00}", left / 60, left % 60);
            }
            if (string.IsNullOrEmpty(text)) return;
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), radius / 2.5,
                TextForeground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formatted, new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2));
        }
    }
}
