namespace AlvaTro.Windows.Stock
{
    /// <summary>
    /// Bullet type which applies to Bullet DependencyProeprty of XYGraph.
    /// </summary>
    public enum GraphBulletType
    {
        /// <summary>
        /// None.
        /// </summary>
        None,
        /// <summary>
        /// Defines square bullet.
	    /// </summary>
        Square,
        /// <summary>
        /// Defines round bullet.
	    /// </summary>
        Round,
        /// <summary>
        /// Defines square bullet with outline.
	    /// </summary>
        SquareOutlined,
        /// <summary>
        /// Defines round bullet with Outline.
	    /// </summary>
        RoundOutlined,
        /// <summary>
        /// Defines square outline.
	    /// </summary>
        SquareOutline,
        /// <summary>
        /// Defines round outline.
	    /// </summary>
        RoundOutline
    }

    /// <summary>
    /// Determines type of graph which will be used to draw this graph.
    /// </summary>
    public enum GraphType
    {
        /// <summary>
        /// Line graph type.
        /// </summary>
        Line,
        /// <summary>
        /// Column graph type.
        /// </summary>
        Column,
        /// <summary>
        /// Candlestick graph type.
        /// </summary>
        Candlestick,
        /// <summary>
        /// Ohlc graph type.
        /// </summary>
        Ohlc,
        /// <summary>
        /// Step graph type.
        /// </summary>
        Step,
        /// <summary>
        /// Step graph without risers graph type.
        /// </summary>
        StepNoRisers
    }

    /// <summary>
    /// Determines which axis graph's values belong to.
    /// </summary>
    public enum GraphValueAxis
    {
        /// <summary>
        /// Graph's values which belong to left axis.
        /// </summary>
        Left,
        /// <summary>
        /// Graph's values which belong to right axis.
        /// </summary>
        Right
    }
}
