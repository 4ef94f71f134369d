/*
 * Defines the trading operations contract and the delegate signatures used to request some of
 * those operations. Both mark their bool parameters and bool results for one-byte marshaling.
 */
using System;
using System.Runtime.InteropServices;
using TradePlatformAdapter.Objects;

namespace SelveRo.Proxy
{
    public interface ITradeOperations
    {
        void ProcessTicks(TickInfo[] ticks);
        ExpirationData[] GetExpirations(string symbol);
        /// <summary>
        /// MarshalAs U1 passes the bool as a single byte instead of the four-byte default.
        /// </summary>
        BinaryPositionData OpenBinaryPosition(string symbol, double investment, int period, [MarshalAs(UnmanagedType.U1)] bool up);
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsExpertStarted();
        void OpenHelpWindow();
        void ShowOpenBinaryPositionWindow(string symbol);
        void ShowViewBinaryPositionWindow(string symbol, ulong positionId);
        void ShowMatMasterTransactionWindow(ulong positionId);
        void ShowMatAccountManagementWindow();
        void ShowMatLogWindow();
        string GetMatCurrentAllocation();
        PositionData[] GetMatOpenedPositionsData();
        void VerifyLoggedAccount(ulong login);
        void Logout();
        void Shutdown();
    }

    /// <summary>
    /// The delegates that take hwndDest return void, while the matching interface methods return
    /// values.
    /// </summary>
    public delegate void GetExpirationsDelegate(IntPtr hwndDest, string symbol);

    public delegate void GetMatAllocationModeDelegate(IntPtr hwndDest);

    public delegate void GetMatOpenedPositionsDelegate(IntPtr hwndDest);

    public delegate void LogoutDelegate();

    public delegate void OpenBinaryPositionDelegate(IntPtr hwndDest, string symbol, double investment, int period, [MarshalAs(UnmanagedType.U1)] bool call);

    public delegate void VerifyLoggedAccountDelegate(ulong account);
}
