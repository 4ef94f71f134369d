// Small stand-in for the Xceed WPF toolkit controls the launcher uses: DoubleUpDown is a text box
// with up/down buttons for a nullable double kept within Minimum..Maximum (template in
// Themes/Generic.xaml).
using System;
using System.ComponentModel;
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
        private TextBox _textBox;

        static DoubleUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleUpDown), new FrameworkPropertyMetadata(typeof(DoubleUpDown)));
        }

        /// <summary>
        /// The value shown, or null when the text box is empty. It is kept within
        /// <see cref="Minimum"/>..<see cref="Maximum"/> and binds two-way by default.
        /// </summary>
        [Category("Data")]
        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>Identifies the <see cref="Value"/> dependency property.</summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(DoubleUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnValueChanged), new CoerceValueCallback(CoerceValue)));

        /// <summary>
        /// The smallest value allowed.
        /// </summary>
        [Category("Behavior")]
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        /// <summary>Identifies the <see cref="Minimum"/> dependency property.</summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(DoubleUpDown),
            new PropertyMetadata(double.MinValue, new PropertyChangedCallback(OnRangeChanged)));

        /// <summary>
        /// The largest value allowed.
        /// </summary>
        [Category("Behavior")]
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>Identifies the <see cref="Maximum"/> dependency property.</summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(DoubleUpDown),
            new PropertyMetadata(double.MaxValue, new PropertyChangedCallback(OnRangeChanged)));

        /// <summary>
        /// The amount one up or down step adds or subtracts.
        /// </summary>
        [Category("Behavior")]
        public double Increment
        {
            get { return (double)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        /// <summary>Identifies the <see cref="Increment"/> dependency property.</summary>
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(double), typeof(DoubleUpDown),
            new PropertyMetadata(1d));

        /// <summary>
        /// The numeric format string the value is shown with, e.g. "N2".
        /// </summary>
        [Category("Appearance")]
        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        /// <summary>Identifies the <see cref="FormatString"/> dependency property.</summary>
        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register("FormatString", typeof(string), typeof(DoubleUpDown),
            new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnFormatStringChanged)));

        /// <summary>
        /// Occurs when <see cref="Value"/> changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        /// <summary>Identifies the <see cref="ValueChanged"/> routed event.</summary>
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(DoubleUpDown));

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_textBox != null)
            {
                _textBox.LostFocus -= TextBox_LostFocus;
                _textBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
            }
            _textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (_textBox != null)
            {
                _textBox.LostFocus += TextBox_LostFocus;
                _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            }
            ButtonBase up = GetTemplateChild("PART_Up") as ButtonBase;
            if (up != null)
                up.Click += (s, e) => Step(1);
            ButtonBase down = GetTemplateChild("PART_Down") as ButtonBase;
            if (down != null)
                down.Click += (s, e) => Step(-1);
            UpdateText();
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var c = (DoubleUpDown)d;
            return value == null ? null : (object)Math.Max(c.Minimum, Math.Min(c.Maximum, (double)value));
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnFormatStringChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DoubleUpDown)d).UpdateText();
        }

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
            double parsed;
            if (text.Length == 0)
                Value = null;
            else if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed))
                Value = parsed;
            UpdateText();
        }

        private void UpdateText()
        {
            if (_textBox != null)
            {
                double? value = Value;
                if (value != null)
                    _textBox.Text = value.Value.ToString(FormatString, CultureInfo.CurrentCulture);
                else
                    _textBox.Text = string.Empty;
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitText();
        }

        /// <summary>
        /// The arrow keys and Enter are the only keyboard input handled, and the mouse wheel does
        /// not step the value in this stub, unlike Xceed's DoubleUpDown, which spins on the wheel
        /// while it has focus.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Step(e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
                CommitText();
        }
    }
}
