using System.Windows;
using System.Windows.Controls;

using AlvaTro.Windows.Stock.Data;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Defines preset zoom button in period selector.
    /// </summary>
    public class PresetPeriodButton : Button
    {
        #region Dependency Properties & Routed Events

        #region Interval
        /// <summary>
        /// The Interval dependency property
        /// </summary>
        public static readonly DependencyProperty IntervalProperty
            = DependencyProperty.Register(
            "Interval",
            typeof(DataGroupingInterval),
            typeof(PresetPeriodButton),
            new PropertyMetadata(DataGroupingInterval.Year));

        /// <summary>
        /// Determines grouping interval to zoom to.
        /// </summary>
        [System.ComponentModel.Category("Zoom")]
        public DataGroupingInterval Interval
        {
            // Interval and Quantity together describe the zoom span. For example, Month with
            // Quantity 3 means three monthly periods. The default is Year.
            get { return (DataGroupingInterval)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }
        #endregion
        #region Quantity
        /// <summary>
        /// The Quantity dependency property
        /// </summary>
        public static readonly DependencyProperty QuantityProperty
            = DependencyProperty.Register(
            "Quantity",
            typeof(double),
            typeof(PresetPeriodButton),
            new PropertyMetadata(0.0));

        /// <summary>
        /// Determines number of periods to zoom to.
        /// </summary>
        [System.ComponentModel.Category("Zoom")]
        public double Quantity
        {
            // Quantity is a double, so fractional period counts can be stored. It defaults to 0.0.
            get { return (double)GetValue(QuantityProperty); }
            set { SetValue(QuantityProperty, value); }
        }
        #endregion

        #endregion
    }
}
