using System.Windows;
using System.Windows.Controls;

namespace AlvaTro.Windows.Stock.Util
{
    /// <summary>
    /// Provides utility functions to access tree items.
    /// </summary>
    public static class TreeHelper
    {
        /// <summary>
        /// Wrapper function for the template's FindName method.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="templatedParent"></param>
        /// <returns></returns>
        public static object TemplateFindName(string name, FrameworkElement templatedParent)
        {
            // The parent must be a Control with a template applied, or the cast or the Template
            // access fails. A missing name gives null.
            return ((Control) templatedParent).Template.FindName(name, templatedParent);
        }
    }
}
