using System.Windows;
using System.Windows.Controls;

namespace AlvaTro.Windows.Stock.Util
{
    /// <summary>
    /// Helper methods for dealing with text blocks.
    /// </summary>
    public static class TextBlockHelper
    {
        /// <summary>
        /// DesiredSize is zero until the text block has been measured.
        /// </summary>
        public static Size GetDesiredSize(this TextBlock textBlock)
        {
            return textBlock.DesiredSize;
        }
    }
}
