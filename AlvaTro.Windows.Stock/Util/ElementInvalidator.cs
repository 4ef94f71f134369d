/*
 * Gives dependency properties ready-made change callbacks that call WPF's invalidation methods on
 * the changed element and, when asked, on its parent. Each callback casts the sender to
 * FrameworkElement and passes a fixed InvalidationType combination to Invalidate. Invalidate tests
 * each flag on its own, so the flags combine freely. The order is always the element's measure,
 * arrange and visual, then the parent's measure and arrange.
 */
using System.Windows;
using System.Windows.Media;
using AlvaTro.Windows.Stock.Primitives;

namespace AlvaTro.Windows.Stock.Util
{
    /// <summary>
    /// Property-changed callbacks that invalidate the layout or the drawing of the element whose
    /// property changed.
    /// </summary>
    public static class ElementInvalidator
    {
        public static void PropertyChanged_InvalidateMeasure(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Invalidate(d as FrameworkElement, InvalidationType.Measure);
        }

        public static void PropertyChanged_InvalidateMeasureArrange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Invalidate(d as FrameworkElement, InvalidationType.Measure | InvalidationType.Arrange);
        }

        public static void PropertyChanged_InvalidateMeasureArrangeVisual(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Invalidate(d as FrameworkElement, InvalidationType.Measure | InvalidationType.Arrange | InvalidationType.Visual);
        }

        /// <summary>
        /// For changes that alter the element's own size as its container sees it, the parent must
        /// also measure and arrange again to make room.
        /// </summary>
        public static void PropertyChanged_InvalidateMeasureArrangeVisualParentMeasureArrange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Invalidate(d as FrameworkElement, InvalidationType.Measure | InvalidationType.Arrange | InvalidationType.Visual
                | InvalidationType.ParentMeasure | InvalidationType.ParentArrange);
        }

        public static void PropertyChanged_InvalidateVisual(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Invalidate(d as FrameworkElement, InvalidationType.Visual);
        }

        /// <summary>
        /// Does nothing for a null element. The parent of a graph or an axis is its chart; for
        /// anything else it is the visual parent.
        /// </summary>
        public static void Invalidate(FrameworkElement element, InvalidationType type)
        {
            if (element == null)
                return;
            if ((type & InvalidationType.Measure) != 0)
                element.InvalidateMeasure();
            if ((type & InvalidationType.Arrange) != 0)
                element.InvalidateArrange();
            if ((type & InvalidationType.Visual) != 0)
                element.InvalidateVisual();
            // Graph is checked before Axis. A Graph or an Axis whose Chart is null falls through
            // to the visual parent.
            UIElement parent = null;
            Graph graph = element as Graph;
            if (graph != null)
                parent = graph.Chart;
            Axis axis = element as Axis;
            if (parent == null && axis != null)
                parent = axis.Chart;
            if (parent == null)
                parent = VisualTreeHelper.GetParent(element) as UIElement;
            // A root element with no UIElement parent still gets its own invalidation, but the
            // parent flags are ignored.
            if (parent == null)
                return;
            if ((type & InvalidationType.ParentMeasure) != 0)
                parent.InvalidateMeasure();
            if ((type & InvalidationType.ParentArrange) != 0)
                parent.InvalidateArrange();
        }
    }
}
