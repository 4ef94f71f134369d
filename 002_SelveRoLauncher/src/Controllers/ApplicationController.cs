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
        public static ApplicationController Instance { get; } = new ApplicationController();

        readonly TicksFeederClient _feeder = new TicksFeederClient();
        readonly Dictionary<string, SymbolInfo> _symbols = new Dictionary<string, SymbolInfo>();
        readonly Dictionary<string, BOLastParams> _boLastParams = new Dictionary<string, BOLastParams>();
        SynchronizationContext _uiContext;
        ITradePlatformService _service;

        internal TicksCache TicksCache { get; } = new TicksCache();
        internal ProfitCalculator ProfitCalculator { get; } = new ProfitCalculator();
        public ServerConnectionStatus ConnectionStatus { get; private set; }
        public int ApiVersion { get; private set; }
        public bool IsIndependentMode => Environment.GetCommandLineArgs().Contains("-independent");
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
            using (var reader = File.OpenText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.xml")))
                servers = new XmlServerDataSerializer().Deserialize(reader);
            var server = servers.FirstOrDefault(s => s.Name == Settings.Default.ServerName) ?? servers.First();
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 16 << 20 };
            _service = new ChannelFactory<ITradePlatformService>(binding, new EndpointAddress(server.Address)).CreateChannel();
            try
            {
                ((IClientChannel)_service).Open();
                ApiVersion = _service.GetApiVersion();
                SymbolInfo[] symbols = _service.GetSymbols();
                foreach (var symbol in symbols)
                    _symbols[symbol.Symbol] = symbol;
                ProfitCalculator.InitializeSymbols(symbols);
                ConnectionStatus = ServerConnectionStatus.Connected;
            }
            catch (CommunicationException) { }
            catch (TimeoutException) { }
            TicksCache.Start();
            _feeder.Tick += (s, e) => OnTick(e);
            _feeder.Start(Settings.Default.TickFeedHost, Settings.Default.TickFeedPort);
        }

        public void Shutdown()
        {
            IsShutdown = true;
            _feeder.Stop();
            TicksCache.Stop();
            ((IClientChannel)_service)?.Abort();
            ConnectionStatus = ServerConnectionStatus.Disconnected;
        }

        /// <summary>
        /// A tick from the terminal; the feed's ticks take the same way.
        /// </summary>
        public void OnTick(string symbol, double bid, double ask, DateTime time) => OnTick(new TickEventArgs(symbol, bid, ask, time));

        void OnTick(TickEventArgs e)
        {
            ProfitCalculator.Tick(e.Symbol, e.Bid, e.Ask, e.Time);
            if (_uiContext != null)
                _uiContext.Post(_ => TickReceived?.Invoke(this, e), null);
            else
                TickReceived?.Invoke(this, e);
        }

        public SymbolInfo GetSymbolInfo(string symbol) => _symbols.TryGetValue(symbol, out var info) ? info : null;

        internal BOLastParams GetBoLastParams(string symbol) => _boLastParams.TryGetValue(symbol, out var p) ? p : null;

        public void SetBoLastParams(string symbol, BinaryGameType gameType, double investment, int period) =>
            _boLastParams[symbol] = new BOLastParams { Symbol = symbol, GameType = gameType, Investment = investment, Period = period };

        public string GetLocalizedMessage(string key) => Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;

        public ExpirationData[] GetExpirations(string symbol) =>
            _service.GetBinaryExpirations(symbol).Select(e => new ExpirationData { Period = e.PeriodSeconds, Profit = e.Profit, Loss = e.Loss }).ToArray();

        public BinaryPositionData OpenBinaryPosition(string symbol, double investment, int periodSeconds, BinaryPositionType positionType)
        {
            var position = _service.OpenBinaryPosition(symbol, investment, periodSeconds, positionType);
            return position == null ? null : new BinaryPositionData { Id = position.MTPositionId };
        }

        public void Login(ulong login)
        {
            _service.Login(login);
            LoggedAccount = login;
        }

        public void Logout()
        {
            _service.Logout(LoggedAccount);
            LoggedAccount = 0;
        }

        public ServerInfo GetServerInfo() => _service.GetServerInfo();
        public SymbolInfo[] GetBinarySymbols() => _service.GetBinarySymbols();
        public BinaryExpirationInfo[] GetBinaryExpirations(string symbol) => _service.GetBinaryExpirations(symbol);
        public BinaryRangeExpirationInfo[] GetBinaryRangeExpirations(string symbol) => _service.GetBinaryRangeExpirations(symbol);
        public BinaryExpirationInfo[] GetAllBinaryOptionsExpirations() => _service.GetAllBinaryOptionsExpirations();
        public BinaryPositionType[] GetBinaryPositionTypes(string symbol) => _service.GetBinaryPositionTypes(symbol);
        public BinaryPositionInfo OpenBinaryRangePosition(string symbol, double investment, int periodSeconds, double priceMin, double priceMax) =>
            _service.OpenBinaryRangePosition(symbol, investment, periodSeconds, priceMin, priceMax);
        public BinaryPendingOrderInfo CreateBinaryPendingOrder(string symbol, double investment, double price, int periodSeconds, BinaryPositionType positionType) =>
            _service.CreateBinaryPendingOrder(symbol, investment, price, periodSeconds, positionType);
        public void DeleteBinaryPendingOrder(ulong mtOrderId) => _service.DeleteBinaryPendingOrder(mtOrderId);
        public BinaryPositionInfo GetBinaryPosition(ulong mtPositionId) => _service.GetBinaryPosition(mtPositionId);
        public BinaryPositionInfo CloseBinaryPosition(ulong mtPositionId) => _service.CloseBinaryPosition(mtPositionId);
        public BinaryPositionInfo[] GetBinaryOpenedPositions() => _service.GetBinaryOpenedPositions();
        public BinaryPendingOrderInfo[] GetBinaryOpenedPendingOrders() => _service.GetBinaryOpenedPendingOrders();
        public BinaryPositionInfo[] GetBinaryClosedPositions(DateTime from, DateTime to) => _service.GetBinaryClosedPositions(from, to);
        public QuotationInfo[] GetQuotationHistory(string symbol, QuotationPeriod period, int count) => _service.GetQuotationHistory(symbol, period, count);
        public AutochartistAnalyticsInfo[] GetAllAutochartistAnalytics() => _service.GetAllAutochartistAnalytics();
        public BinaryPortfolioTradingInfo AddBinaryPortfolioTrading(string name, int periodSeconds, BinaryPortfolioTradingItem[] items) =>
            _service.AddBinaryPortfolioTrading(name, periodSeconds, items);
        public void UpdateBinaryPortfolioTrading(BinaryPortfolioTradingInfo portfolioTrading) => _service.UpdateBinaryPortfolioTrading(portfolioTrading);
        public string GetMatCurrentAllocation() => _service.GetMatCurrentAllocation();
        public MasterTransactionInfo[] GetMatOpenedPositions() => _service.GetMatOpenedPositions();
        public LogItemInfo[] GetMatActivityLog(DateTime from, DateTime to) => _service.GetMatActivityLog(from, to);
        public PositionInfo ClosePosition(ulong orderId, double volume) => _service.ClosePosition(orderId, volume);
        public PositionInfo CloseMatSubPosition(ulong login, ulong orderId, double volume) => _service.CloseMatSubPosition(login, orderId, volume);
    }
}
