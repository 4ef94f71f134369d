using System;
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
        public static readonly DependencyProperty CurrentDateTimeProperty = DependencyProperty.Register("CurrentDateTime", typeof(DateTime?), typeof(Legend),
            new PropertyMetadata(null));

        public static readonly DependencyProperty ValueForegroundProperty = DependencyProperty.Register("ValueForeground", typeof(Brush), typeof(Legend),
            new PropertyMetadata(null, Brushes_Changed));

        public static readonly DependencyProperty PositiveValueForegroundProperty = DependencyProperty.Register("PositiveValueForeground", typeof(Brush), typeof(Legend),
            new PropertyMetadata(Brushes.Green, Brushes_Changed));

        public static readonly DependencyProperty NegativeValueForegroundProperty = DependencyProperty.Register("NegativeValueForeground", typeof(Brush), typeof(Legend),
            new PropertyMetadata(Brushes.Red, Brushes_Changed));

        public Legend()
        {
            DefaultStyleKey = typeof(Legend);
        }

        private static void Brushes_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Legend)d).UpdateStateIndicators();
        }

        public Chart Chart { get; internal set; }

        /// <summary>The date under the mouse, shown by the template.</summary>
        public DateTime? CurrentDateTime
        {
            get { return (DateTime?)GetValue(CurrentDateTimeProperty); }
            set { SetValue(CurrentDateTimeProperty, value); }
        }

        public Brush ValueForeground
        {
            get { return (Brush)GetValue(ValueForegroundProperty); }
            set { SetValue(ValueForegroundProperty, value); }
        }

        public Brush PositiveValueForeground
        {
            get { return (Brush)GetValue(PositiveValueForegroundProperty); }
            set { SetValue(PositiveValueForegroundProperty, value); }
        }

        public Brush NegativeValueForeground
        {
            get { return (Brush)GetValue(NegativeValueForegroundProperty); }
            set { SetValue(NegativeValueForegroundProperty, value); }
        }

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
