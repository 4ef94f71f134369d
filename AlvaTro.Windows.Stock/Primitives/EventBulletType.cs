using System.Linq;

namespace AlvaTro.Windows.Stock.Primitives
{
    /// <summary>
    /// Event bullet type.
    /// </summary>
    public enum EventBulletType
    {
        /// <summary>
        /// Inherit from the parent DataSet or StockPanel.
        /// </summary>
        Inherit,
        /// <summary>
        /// None.
        /// </summary>
        None,
        /// <summary>
        /// Defines sign bullet type.
        /// </summary>
        Sign,
        /// <summary>
        /// Defines flag bullet type.
        /// </summary>
        Flag,
        /// <summary>
        /// Defines pin bullet type.
        /// </summary>
        Pin,
        /// <summary>
        /// Defines round bullet type.
        /// </summary>
        Round,
        /// <summary>
        /// Defines square bullet type.
        /// </summary>
        Square,
        /// <summary>
        /// Defines horizontal line type.
        /// </summary>
        HorizontalLine,
        /// <summary>
        /// Defines vertical line type.
        /// </summary>
        VerticalLine,
        /// <summary>
        /// Defines arrow up bullet type.
        /// </summary>
        ArrowUp,
        /// <summary>
        /// Defines arrow down bullet type.
        /// </summary>
        ArrowDown,
        /// <summary>
        /// Defines triangle left bullet type.
        /// </summary>
        TriangleLeft,
        /// <summary>
        /// Defines triangle right bullet type.
        /// </summary>
        TriangleRight,
        /// <summary>
        /// Defines horizontal band bullet type.
        /// </summary>
        HorizontalBand,
        /// <summary>
        /// Defines vertical band bullet type.
        /// </summary>
        VerticalBand,
        /// <summary>
        /// Defines graph highlight bullet type.
        /// </summary>
        GraphHighlight
    }
}
