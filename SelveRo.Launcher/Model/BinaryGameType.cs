namespace SelveRo.Launcher.Model
{
    /// <summary>
    /// A pair of binary position types offered as one choice, or a range.
    /// </summary>
    public enum BinaryGameType
    {
        UpDown,
        BigSmall,
        EvenOdd,
        Range
    }
}
