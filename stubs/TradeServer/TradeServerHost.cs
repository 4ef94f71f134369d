// Stand-in for the trading server, which cannot be had: hosts ITradePlatformService over net.tcp
// and sends every price move to the tick feed clients as "SYMBOL BID ASK\n".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using TradePlatformAdapter.Adapters;

namespace TradeServer
{
    public class TradeServerHost : IDisposable
    {
        const int TickInterval = 300;

        readonly TradePlatformService _service;
        readonly ServiceHost _host;
        readonly TcpListener _listener;
        readonly List<TcpClient> _clients = new List<TcpClient>();
        Timer _timer;
        bool _disposed;

        public TradeServerHost(string serviceAddress, int tickPort)
        {
            string dir = Path.GetDirectoryName(typeof(TradeServerHost).Assembly.Location);
            _service = new TradePlatformService(XDocument.Load(Path.Combine(dir, "TradeServer.xml")).Root);
            _host = new ServiceHost(_service);
            _host.AddServiceEndpoint(typeof(ITradePlatformService), new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 16 << 20 }, serviceAddress);
            _listener = new TcpListener(IPAddress.Loopback, tickPort);
        }

        public void Open()
        {
            _host.Open();
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            _timer = new Timer(OnTimer, null, TickInterval, Timeout.Infinite);
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    // A client that stops reading is dropped instead of stalling the feed.
                    client.SendTimeout = 1000;
                    lock (_clients)
                    {
                        if (_disposed)
                            client.Close();
                        else
                            _clients.Add(client);
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        void OnTimer(object state)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(_service.Step());
            lock (_clients)
            {
                if (_disposed)
                    return;
                foreach (var client in _clients.ToArray())
                {
                    try
                    {
                        if (bytes.Length > 0)
                            client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception)
                    {
                        client.Close();
                        _clients.Remove(client);
                    }
                }
                _timer.Change(TickInterval, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            lock (_clients)
            {
                _disposed = true;
                if (_timer != null)
                    _timer.Dispose();
                foreach (var client in _clients)
                    client.Close();
                _clients.Clear();
            }
            _listener.Stop();
            try
            {
                _host.Close(TimeSpan.FromSeconds(2));
            }
            catch (Exception)
            {
                _host.Abort();
            }
        }
    }
}
