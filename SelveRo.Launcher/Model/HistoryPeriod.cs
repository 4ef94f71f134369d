namespace SelveRo.Launcher.Model
{
    /// <summary>
    /// How far back the closed positions list reaches: a day, a week or a month.
    /// </summary>
    public enum HistoryPeriod
    {
        D1,
        W1,
        MN1
    }
}
