// Small stand-in for the Xceed WPF toolkit controls the launcher uses: DoubleUpDown is a text box
// with up/down buttons for a nullable double kept within Minimum..Maximum (template in
// Themes/Generic.xaml).
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    [TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Up", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Down", Type = typeof(ButtonBase))]
    public class DoubleUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?), typeof(DoubleUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(DoubleUpDown),
            new PropertyMetadata(double.MinValue, OnRangeChanged));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(DoubleUpDown),
            new PropertyMetadata(double.MaxValue, OnRangeChanged));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(nameof(Increment), typeof(double), typeof(DoubleUpDown),
            new PropertyMetadata(1d));
        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(nameof(FormatString), typeof(string), typeof(DoubleUpDown),
            new PropertyMetadata(string.Empty, (d, e) => ((DoubleUpDown)d).UpdateText()));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(DoubleUpDown));

        private TextBox _textBox;

        static DoubleUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleUpDown), new FrameworkPropertyMetadata(typeof(DoubleUpDown)));
        }

        public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double Increment { get => (double)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }
        public string FormatString { get => (string)GetValue(FormatStringProperty); set => SetValue(FormatStringProperty, value); }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_textBox != null) {
                _textBox.LostFocus -= TextBox_LostFocus;
                _textBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
            }
            _textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (_textBox != null) {
                _textBox.LostFocus += TextBox_LostFocus;
                _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            }
            if (GetTemplateChild("PART_Up") is ButtonBase up)
                up.Click += (s, e) => Step(1);
            if (GetTemplateChild("PART_Down") is ButtonBase down)
                down.Click += (s, e) => Step(-1);
            UpdateText();
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var c = (DoubleUpDown)d;
            return value == null ? null : (object)Math.Max(c.Minimum, Math.Min(c.Maximum, (double)value));
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => d.CoerceValue(ValueProperty);

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (DoubleUpDown)d;
            c.UpdateText();
            c.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private void Step(int sign)
        {
            CommitText();
            Value = (Value ?? 0d) + sign * Increment;
        }

        private void CommitText()
        {
            if (_textBox == null)
                return;
            var text = _textBox.Text.Trim();
            if (text.Length == 0)
                Value = null;
            else if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsed))
                Value = parsed;
            UpdateText();
        }

        private void UpdateText()
        {
            if (_textBox != null)
                _textBox.Text = Value?.ToString(FormatString, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e) => CommitText();

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down) {
                Step(e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
                CommitText();
        }
    }
}
