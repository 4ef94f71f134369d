/*
 * Keeps only the symbol of a server analytics record, read once from the record at construction.
 */
using TradePlatformAdapter.Objects;

namespace SelveRo.Launcher.Model
{
    class AutochartistAnalyticsModel
    {
        string _symbol;

        public AutochartistAnalyticsModel(AutochartistAnalyticsInfo info)
        {
            _symbol = info.Symbol;
        }

        public string Symbol { get { return _symbol; } }
    }
}
