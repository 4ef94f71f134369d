/*
 * Declares the WCF contract that ApplicationController calls over its TCP channel, one operation
 * per server request. Every operation declares the same fault type, and FaultException derives
 * from CommunicationException, so handlers for the latter also catch refusals. The calls cover
 * account login, symbol and expiration lookups, binary positions and pending orders, history,
 * portfolio trading, and MAT accounts.
 */
using System;
using System.ServiceModel;
using TradePlatformAdapter.Objects;
using TradePlatformAdapter.Objects.MAT;

namespace TradePlatformAdapter.Adapters
{
    /// <summary>
    /// The trading server's calls. Account-scoped calls act for the account last logged in with
    /// Login. Position ids are the MetaTrader ids (MTPositionId, MTOrderId, OrderId); periods are
    /// in seconds. Refusals are FaultException&lt;ServiceFaultInfo&gt; carrying readable text.
    /// </summary>
    [ServiceContract]
    public interface ITradePlatformService
    {
        /// <summary>
        /// The launcher records the account only after Login returns, and hands that same login
        /// back to Logout.
        /// </summary>
        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        void Login(ulong login);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        void Logout(ulong login);

        /// <summary>
        /// Read once by ApplicationController.Start, together with GetSymbols, whose entries it
        /// keys by Symbol.
        /// </summary>
        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        int GetApiVersion();

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        ServerInfo GetServerInfo();

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        SymbolInfo[] GetSymbols();

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        SymbolInfo[] GetBinarySymbols();

        /// <summary>
        /// The launcher copies PeriodSeconds, Profit and Loss from each returned expiration.
        /// </summary>
        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryExpirationInfo[] GetBinaryExpirations(string symbol);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryRangeExpirationInfo[] GetBinaryRangeExpirations(string symbol);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryExpirationInfo[] GetAllBinaryOptionsExpirations();

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPositionType[] GetBinaryPositionTypes(string symbol);

        /// <summary>
        /// The launcher treats a null reply as no position and keeps only its MTPositionId.
        /// </summary>
        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPositionInfo OpenBinaryPosition(string symbol, double investment, int periodSeconds, BinaryPositionType positionType);

        /// <summary>
        /// Takes a price band, priceMin and priceMax, instead of a BinaryPositionType.
        /// </summary>
        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPositionInfo OpenBinaryRangePosition(string symbol, double investment, int periodSeconds, double priceMin, double priceMax);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPendingOrderInfo CreateBinaryPendingOrder(string symbol, double investment, double price, int periodSeconds, BinaryPositionType positionType);

        /// <summary>
        /// Takes the MTOrderId of a pending order, while GetBinaryPosition and CloseBinaryPosition
        /// take an MTPositionId.
        /// </summary>
        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        void DeleteBinaryPendingOrder(ulong mtOrderId);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPositionInfo GetBinaryPosition(ulong mtPositionId);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPositionInfo CloseBinaryPosition(ulong mtPositionId);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPositionInfo[] GetBinaryOpenedPositions();

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPendingOrderInfo[] GetBinaryOpenedPendingOrders();

        /// <summary>
        /// The launcher passes the range through unchanged, with no time-zone conversion.
        /// </summary>
        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPositionInfo[] GetBinaryClosedPositions(DateTime from, DateTime to);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        QuotationInfo[] GetQuotationHistory(string symbol, QuotationPeriod period, int count);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        AutochartistAnalyticsInfo[] GetAllAutochartistAnalytics();

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        BinaryPortfolioTradingInfo AddBinaryPortfolioTrading(string name, int periodSeconds, BinaryPortfolioTradingItem[] items);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        void UpdateBinaryPortfolioTrading(BinaryPortfolioTradingInfo portfolioTrading);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        string GetMatCurrentAllocation();

        /// <summary>
        /// Each master carries SubTransactions, whose MTLogin values the account window lists as
        /// sub-accounts.
        /// </summary>
        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        MasterTransactionInfo[] GetMatOpenedPositions();

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        LogItemInfo[] GetMatActivityLog(DateTime from, DateTime to);

        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        PositionInfo ClosePosition(ulong orderId, double volume);

        /// <summary>
        /// Unlike ClosePosition, names the sub-account's login as well as the order and volume to
        /// close.
        /// </summary>
        [OperationContract, FaultContract(typeof(ServiceFaultInfo))]
        PositionInfo CloseMatSubPosition(ulong login, ulong orderId, double volume);
    }
}
