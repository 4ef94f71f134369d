using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Shows one <see cref="LegendItem"/> per graph of its <see cref="Chart"/>.
    /// </summary>
    public class Legend : ItemsControl
    {
        /// <summary>
        /// Creates a new instance of the <see cref="Legend"/>.
        /// </summary>
        public Legend()
        {
            DefaultStyleKey = typeof(Legend);
        }

        private static void Brushes_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Legend)d).UpdateStateIndicators();
        }

        /// <summary>Gets the <see cref="Chart"/> whose graphs are shown.</summary>
        public Chart Chart { get; internal set; }

        /// <summary>The date under the mouse, shown by the template.</summary>
        [Category("Data")]
        public DateTime? CurrentDateTime
        {
            get { return (DateTime?)GetValue(CurrentDateTimeProperty); }
            set { SetValue(CurrentDateTimeProperty, value); }
        }

        /// <summary>Identifies the <see cref="CurrentDateTime"/> dependency property.</summary>
        public static readonly DependencyProperty CurrentDateTimeProperty = DependencyProperty.Register("CurrentDateTime", typeof(DateTime?), typeof(Legend),
            new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets the brush that is used for the legend values.
        /// </summary>
        [Category("Appearance")]
        public Brush ValueForeground
        {
            get { return (Brush)GetValue(ValueForegroundProperty); }
            set { SetValue(ValueForegroundProperty, value); }
        }

        /// <summary>Identifies the <see cref="ValueForeground"/> dependency property.</summary>
        public static readonly DependencyProperty ValueForegroundProperty = DependencyProperty.Register("ValueForeground", typeof(Brush), typeof(Legend),
            new PropertyMetadata(null, new PropertyChangedCallback(Brushes_Changed)));

        /// <summary>
        /// Gets or sets the brush that is used for positive legend values.
        /// </summary>
        [Category("Appearance")]
        public Brush PositiveValueForeground
        {
            get { return (Brush)GetValue(PositiveValueForegroundProperty); }
            set { SetValue(PositiveValueForegroundProperty, value); }
        }

        /// <summary>Identifies the <see cref="PositiveValueForeground"/> dependency property.</summary>
        public static readonly DependencyProperty PositiveValueForegroundProperty = DependencyProperty.Register("PositiveValueForeground", typeof(Brush), typeof(Legend),
            new PropertyMetadata(Brushes.Green, new PropertyChangedCallback(Brushes_Changed)));

        /// <summary>
        /// Gets or sets the brush that is used for negative legend values.
        /// </summary>
        [Category("Appearance")]
        public Brush NegativeValueForeground
        {
            get { return (Brush)GetValue(NegativeValueForegroundProperty); }
            set { SetValue(NegativeValueForegroundProperty, value); }
        }

        /// <summary>Identifies the <see cref="NegativeValueForeground"/> dependency property.</summary>
        public static readonly DependencyProperty NegativeValueForegroundProperty = DependencyProperty.Register("NegativeValueForeground", typeof(Brush), typeof(Legend),
            new PropertyMetadata(Brushes.Red, new PropertyChangedCallback(Brushes_Changed)));

        /// <summary>
        /// Rebuilds the items when the chart's graphs changed, then recomputes their values.
        /// </summary>
        public void UpdateStateIndicators()
        {
            if (Chart == null)
                return;
            if (!Items.Cast<LegendItem>().Select(i => i.Graph).SequenceEqual(Chart.Graphs))
            {
                Items.Clear();
                foreach (Graph graph in Chart.Graphs)
                {
                    LegendItem item = new LegendItem { Graph = graph, Legend = this };
                    item.SetBinding(LegendItem.CurrentDataItemProperty, new Binding("CurrentDataItem") { Source = graph });
                    item.SetBinding(LegendItem.ItemTypeProperty, new Binding("LegendItemType") { Source = graph });
                    item.SetBinding(LegendItem.PeriodItemTypeProperty, new Binding("LegendPeriodItemType") { Source = graph });
                    Items.Add(item);
                }
            }
            foreach (LegendItem item in Items)
                item.SetFormattedValues();
        }
    }
}
