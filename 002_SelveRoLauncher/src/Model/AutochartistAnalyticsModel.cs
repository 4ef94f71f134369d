using TradePlatformAdapter.Objects;

namespace SelveRo.Launcher.Model
{
    class AutochartistAnalyticsModel
    {
        public AutochartistAnalyticsModel(AutochartistAnalyticsInfo info)
        {
            Symbol = info.Symbol;
        }

        public string Symbol { get; }
    }
}
