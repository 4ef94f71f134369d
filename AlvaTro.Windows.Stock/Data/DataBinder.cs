/*
 * Reads a property path from any object by binding a throwaway element's dependency property to
 * that object and reading the value back.
 */
using System.Windows;
using System.Windows.Data;

namespace AlvaTro.Windows.Stock.Data
{
    public class DataBinder : FrameworkElement
    {
        public static readonly DependencyProperty EvaluatorProperty =
            DependencyProperty.Register("Evaluator", typeof(object), typeof(DataBinder), null);

        /// <summary>
        /// Each call builds its own element, so calls share no state.
        /// </summary>
        public static object Eval(object source, string propertyPath)
        {
            DataBinder binder = new DataBinder();
            binder.SetBinding(EvaluatorProperty, new Binding(propertyPath) { Source = source });
            return binder.GetValue(EvaluatorProperty);
        }
    }
}
