/*
 * Holds the launcher's one connection to the trading server and its live price stream. Start reads
 * servers.xml, opens a WCF channel, and loads the API version and symbol table. It then starts the
 * tick cache and the tick feed; Shutdown stops them in turn and aborts the channel. Ticks, from
 * the feed or from OnTick, update the profit calculator on the thread they arrive on. They are
 * then posted to the synchronization context captured in Start, where TickReceived is raised. Most
 * other methods forward one call to the channel and let its exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using SelveRo.Launcher.Localization;
using SelveRo.Launcher.Model;
using SelveRo.Launcher.Model.Serialization;
using SelveRo.Launcher.Properties;
using SelveRo.Proxy;
using TradePlatformAdapter.Adapters;
using TradePlatformAdapter.Objects;
using TradePlatformAdapter.Objects.MAT;

namespace SelveRo.Launcher.Controllers
{
    /// <summary>
    /// Only Start sets Connected, and only once the channel has opened and the symbols have loaded;
    /// Shutdown sets Disconnected.
    /// </summary>
    public enum ServerConnectionStatus
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// The launcher's hub: the channel to the trading server chosen in servers.xml, the tick feed,
    /// the symbols and the last trade settings. Server refusals pass through as
    /// FaultException&lt;ServiceFaultInfo&gt;.
    /// </summary>
    public partial class ApplicationController
    {
        static readonly ApplicationController _instance = new ApplicationController();

        public static ApplicationController Instance { get { return _instance; } }

        readonly TicksFeederClient _feeder = new TicksFeederClient();
        /// <summary>
        /// Keyed by SymbolInfo.Symbol; a name repeated in the server's list keeps its last entry.
        /// </summary>
        readonly Dictionary<string, SymbolInfo> _symbols = new Dictionary<string, SymbolInfo>();
        /// <summary>
        /// Per-symbol binary option choices, held in memory only, so they are gone when the process
        /// ends.
        /// </summary>
        readonly Dictionary<string, BOLastParams> _boLastParams = new Dictionary<string, BOLastParams>();
        readonly TicksCache _ticksCache = new TicksCache();
        readonly ProfitCalculator _profitCalculator = new ProfitCalculator();
        /// <summary>
        /// Captured by Start. It is null when Start runs on a thread with no synchronization
        /// context, and ticks are then raised on the thread that delivers them.
        /// </summary>
        SynchronizationContext _uiContext;
        ITradePlatformService _service;

        internal TicksCache TicksCache { get { return _ticksCache; } }
        internal ProfitCalculator ProfitCalculator { get { return _profitCalculator; } }
        public ServerConnectionStatus ConnectionStatus { get; private set; }
        public int ApiVersion { get; private set; }
        /// <summary>
        /// Reads the command line on every get and matches only an argument exactly equal to
        /// -independent, case included.
        /// </summary>
        public bool IsIndependentMode { get { return Environment.GetCommandLineArgs().Contains("-independent"); } }
        public bool IsShutdown { get; private set; }
        public ulong LoggedAccount { get; private set; }

        public event EventHandler<TickEventArgs> TickReceived;

        /// <summary>
        /// Called once at start, on the UI thread when there is one: ticks are raised on the
        /// thread that calls it. A server that cannot be reached leaves the status Disconnected.
        /// </summary>
        public void Start()
        {
            _uiContext = SynchronizationContext.Current;
            ServerData[] servers;
            // The file is looked up beside the executable, not in the working directory. A missing
            // file throws out of Start before any connection is tried.
            using (var reader = File.OpenText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.xml")))
                servers = new XmlServerDataSerializer().Deserialize(reader);
            // Falls back to the first listed server when the saved name matches none; an empty
            // list makes First throw InvalidOperationException.
            var server = servers.FirstOrDefault(s => s.Name == Settings.Default.ServerName) ?? servers.First();
            // 16 << 20 is 16,777,216 bytes, the largest reply the channel accepts.
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 16 << 20 };
            // _service is set before the try, so it is non-null after Start even when Open fails.
            _service = new ChannelFactory<ITradePlatformService>(binding, new EndpointAddress(server.Address)).CreateChannel();
            // Only CommunicationException, which includes FaultException, and TimeoutException are
            // caught. A server refusal during start-up is therefore swallowed the same way as an
            // unreachable server.
            try
            {
                ((IClientChannel)_service).Open();
                ApiVersion = _service.GetApiVersion();
                SymbolInfo[] symbols = _service.GetSymbols();
                foreach (var symbol in symbols)
                    _symbols[symbol.Symbol] = symbol;
                ProfitCalculator.InitializeSymbols(symbols);
                // Reached only when every call above returned, so Connected means the version and
                // symbols are loaded.
                ConnectionStatus = ServerConnectionStatus.Connected;
            }
            catch (CommunicationException) { }
            catch (TimeoutException) { }
            // The tick cache and the feed start whether or not the server connected, so prices
            // flow even while Disconnected.
            TicksCache.Start();
            // Subscribed before the feed starts so its first ticks are not missed. A second Start
            // would add a second handler and raise each tick twice.
            _feeder.Tick += (s, e) => OnTick(e);
            _feeder.Start(Settings.Default.TickFeedHost, Settings.Default.TickFeedPort);
        }

        public void Shutdown()
        {
            IsShutdown = true;
            _feeder.Stop();
            TicksCache.Stop();
            // Null only if Start never got past reading servers.xml. Abort ends the channel at
            // once, without waiting for calls in flight.
            if (_service != null)
                ((IClientChannel)_service).Abort();
            ConnectionStatus = ServerConnectionStatus.Disconnected;
        }

        /// <summary>
        /// A tick from the terminal; the feed's ticks take the same way.
        /// </summary>
        public void OnTick(string symbol, double bid, double ask, DateTime time)
        {
            OnTick(new TickEventArgs(symbol, bid, ask, time));
        }

        /// <summary>
        /// The profit calculator is updated synchronously on the arriving thread before the event
        /// is queued. By the time UI handlers run, profits already include this tick.
        /// </summary>
        void OnTick(TickEventArgs e)
        {
            ProfitCalculator.Tick(e.Symbol, e.Bid, e.Ask, e.Time);
            // Post queues the call and returns, so the feed thread is not held up by the UI.
            // Without a captured context, the event is raised inline on this thread.
            if (_uiContext != null)
                _uiContext.Post(_ => RaiseTickReceived(e), null);
            else
                RaiseTickReceived(e);
        }

        /// <summary>
        /// Reads the handlers once, so a handler removed on another thread between the check and
        /// the call does not leave a null to invoke.
        /// </summary>
        void RaiseTickReceived(TickEventArgs e)
        {
            EventHandler<TickEventArgs> tickReceived = TickReceived;
            if (tickReceived != null)
                tickReceived(this, e);
        }

        /// <summary>
        /// Returns null for a symbol the server did not list, and for every symbol when Start
        /// failed to connect.
        /// </summary>
        public SymbolInfo GetSymbolInfo(string symbol)
        {
            SymbolInfo info;
            return _symbols.TryGetValue(symbol, out info) ? info : null;
        }

        internal BOLastParams GetBoLastParams(string symbol)
        {
            BOLastParams p;
            return _boLastParams.TryGetValue(symbol, out p) ? p : null;
        }

        /// <summary>
        /// Replaces any earlier entry for the symbol; GetBoLastParams returns null until this has
        /// been called for that symbol.
        /// </summary>
        public void SetBoLastParams(string symbol, BinaryGameType gameType, double investment, int period)
        {
            _boLastParams[symbol] = new BOLastParams { Symbol = symbol, GameType = gameType, Investment = investment, Period = period };
        }

        /// <summary>
        /// Looks the key up in the current Strings culture and falls back to the key itself.
        /// Callers can therefore pass raw server messages that have no translation.
        /// </summary>
        public string GetLocalizedMessage(string key)
        {
            return Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;
        }

        public ExpirationData[] GetExpirations(string symbol)
        {
            // Turns each server expiration into the launcher's ExpirationData, copying
            // PeriodSeconds into Period along with Profit and Loss.
            return _service.GetBinaryExpirations(symbol).Select(e => new ExpirationData { Period = e.PeriodSeconds, Profit = e.Profit, Loss = e.Loss }).ToArray();
        }

        public BinaryPositionData OpenBinaryPosition(string symbol, double investment, int periodSeconds, BinaryPositionType positionType)
        {
            var position = _service.OpenBinaryPosition(symbol, investment, periodSeconds, positionType);
            // A null reply passes through as null; otherwise only MTPositionId is kept.
            return position == null ? null : new BinaryPositionData { Id = position.MTPositionId };
        }

        public void Login(ulong login)
        {
            _service.Login(login);
            // Set only after Login returns without a fault, so a refused login leaves the previous
            // account in place.
            LoggedAccount = login;
        }

        public void Logout()
        {
            _service.Logout(LoggedAccount);
            // 0 marks no account, as before any login.
            LoggedAccount = 0;
        }

        /// <summary>
        /// From here on, each method forwards one call to the server unchanged and throws whatever
        /// the channel throws. Calling any of them before Start throws NullReferenceException,
        /// because _service is still null.
        /// </summary>
        public ServerInfo GetServerInfo()
        {
            return _service.GetServerInfo();
        }

        public SymbolInfo[] GetBinarySymbols()
        {
            return _service.GetBinarySymbols();
        }

        public BinaryExpirationInfo[] GetBinaryExpirations(string symbol)
        {
            return _service.GetBinaryExpirations(symbol);
        }

        public BinaryRangeExpirationInfo[] GetBinaryRangeExpirations(string symbol)
        {
            return _service.GetBinaryRangeExpirations(symbol);
        }

        public BinaryExpirationInfo[] GetAllBinaryOptionsExpirations()
        {
            return _service.GetAllBinaryOptionsExpirations();
        }

        public BinaryPositionType[] GetBinaryPositionTypes(string symbol)
        {
            return _service.GetBinaryPositionTypes(symbol);
        }

        public BinaryPositionInfo OpenBinaryRangePosition(string symbol, double investment, int periodSeconds, double priceMin, double priceMax)
        {
            return _service.OpenBinaryRangePosition(symbol, investment, periodSeconds, priceMin, priceMax);
        }

        public BinaryPendingOrderInfo CreateBinaryPendingOrder(string symbol, double investment, double price, int periodSeconds, BinaryPositionType positionType)
        {
            return _service.CreateBinaryPendingOrder(symbol, investment, price, periodSeconds, positionType);
        }

        public void DeleteBinaryPendingOrder(ulong mtOrderId)
        {
            _service.DeleteBinaryPendingOrder(mtOrderId);
        }

        public BinaryPositionInfo GetBinaryPosition(ulong mtPositionId)
        {
            return _service.GetBinaryPosition(mtPositionId);
        }

        public BinaryPositionInfo CloseBinaryPosition(ulong mtPositionId)
        {
            return _service.CloseBinaryPosition(mtPositionId);
        }

        public BinaryPositionInfo[] GetBinaryOpenedPositions()
        {
            return _service.GetBinaryOpenedPositions();
        }

        public BinaryPendingOrderInfo[] GetBinaryOpenedPendingOrders()
        {
            return _service.GetBinaryOpenedPendingOrders();
        }

        public BinaryPositionInfo[] GetBinaryClosedPositions(DateTime from, DateTime to)
        {
            return _service.GetBinaryClosedPositions(from, to);
        }

        public QuotationInfo[] GetQuotationHistory(string symbol, QuotationPeriod period, int count)
        {
            return _service.GetQuotationHistory(symbol, period, count);
        }

        public AutochartistAnalyticsInfo[] GetAllAutochartistAnalytics()
        {
            return _service.GetAllAutochartistAnalytics();
        }

        public BinaryPortfolioTradingInfo AddBinaryPortfolioTrading(string name, int periodSeconds, BinaryPortfolioTradingItem[] items)
        {
            return _service.AddBinaryPortfolioTrading(name, periodSeconds, items);
        }

        public void UpdateBinaryPortfolioTrading(BinaryPortfolioTradingInfo portfolioTrading)
        {
            _service.UpdateBinaryPortfolioTrading(portfolioTrading);
        }

        public string GetMatCurrentAllocation()
        {
            return _service.GetMatCurrentAllocation();
        }

        public MasterTransactionInfo[] GetMatOpenedPositions()
        {
            return _service.GetMatOpenedPositions();
        }

        public LogItemInfo[] GetMatActivityLog(DateTime from, DateTime to)
        {
            return _service.GetMatActivityLog(from, to);
        }

        public PositionInfo ClosePosition(ulong orderId, double volume)
        {
            return _service.ClosePosition(orderId, volume);
        }

        public PositionInfo CloseMatSubPosition(ulong login, ulong orderId, double volume)
        {
            return _service.CloseMatSubPosition(login, orderId, volume);
        }
    }
}
