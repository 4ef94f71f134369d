/*
 * Connects over TCP to a tick server, reads ASCII text lines each holding a symbol, bid and ask
 * separated by spaces, and raises Tick for each valid line. Start records the server and port and
 * begins an asynchronous connect. ConnectCallback starts the read loop in ReceiveCallback, which
 * splits received data on newlines, keeps any unfinished line at the front of the buffer and
 * issues the next read after it. Errors lead to Reconnect, which does nothing once Stop has
 * cleared the server, so retries go on only between Start and Stop.
 */
using System;
using System.Net.Sockets;
using System.Text;
using SelveRo.Launcher.Controllers;
using System.Globalization;

namespace SelveRo.Launcher
{
    class TicksFeederClient
    {
        // Fields

        TcpClient _tcpClient;
        NetworkStream _netStream;

        byte[] _buffer;
        /// <summary>
        /// _bufferOffset counts the bytes of an unfinished line kept at the start of _buffer, and
        /// _bufferSize is the free space after them that the next read is offered.
        /// </summary>
        int _bufferSize, _bufferOffset;
        string _server;
        int _port;

        // Ctors

        public TicksFeederClient()
        {
            _bufferOffset = 0;
            _bufferSize = 1024;
            _buffer = new byte[_bufferSize];
        }

        // Implementation

        public void Start(string server, int port)
        {
            _server = server;
            _port = port;

            Reconnect();
        }

        public void Stop()
        {
            // Cleared before disconnecting so that callbacks which fail on the closed socket reach
            // Reconnect and stop there.
            _server = null;
            Disconnect();
        }

        void Reconnect()
        {
            if (_server == null)
                return;

            Disconnect();

            try
            {
                _tcpClient = new TcpClient();
                // The client is passed as the callback state so ConnectCallback can tell whether
                // it is still the current one.
                _tcpClient.BeginConnect(_server, _port, ConnectCallback, _tcpClient);
            }
            catch (Exception)
            {
                _tcpClient.Close();
                _netStream = null;
                _tcpClient = null;
            }
        }

        /// <summary>
        /// Also closes a client that is still connecting and so has no stream yet.
        /// </summary>
        void Disconnect()
        {
            if (_netStream != null)
                _netStream.Close();
            if (_tcpClient != null)
                _tcpClient.Close();

            _netStream = null;
            _tcpClient = null;
        }

        void ConnectCallback(IAsyncResult res)
        {
            // A client that Stop or a new Start has closed since is no longer the current one.
            if (res.AsyncState != _tcpClient)
                return;

            try
            {
                _tcpClient.EndConnect(res);
                _netStream = _tcpClient.GetStream();

                _bufferOffset = 0;
                _netStream.BeginRead(_buffer, 0, _buffer.Length, ReceiveCallback, null);
            }
            catch (SocketException ex)
            {
                if (_netStream != null)
                    _netStream.Close();
                if (_tcpClient != null)
                    _tcpClient.Close();

                _netStream = null;
                _tcpClient = null;

                // An aborted connect comes from the socket being closed, so it is not retried;
                // other socket errors reconnect right away.
                if (ex.SocketErrorCode == SocketError.OperationAborted)
                    return;
                Reconnect();
            }
            catch (Exception)
            {
                Reconnect();
            }
        }

        void ReceiveCallback(IAsyncResult res)
        {
            try
            {
                int count = _netStream.EndRead(res);
                // A zero-byte read means the server closed the connection; raising a
                // SocketException sends it to the reconnect path below.
                if (count == 0)
                    throw new SocketException(10101);

                // ASCII maps one byte to one character, so indices in packet match indices in
                // _buffer, and the copy below relies on that.
                string packet = Encoding.ASCII.GetString(_buffer, 0, _bufferOffset + count);

                int startPos = 0;
                int lastPos = 0;
                for (int pos = 0; pos < packet.Length; pos++)
                {
                    if (packet[pos] == '\n')
                    {
                        string part = packet.Substring(startPos, pos - startPos);
                        ProcessPart(part);

                        lastPos = startPos = pos + 1;
                    }
                }

                // Example: for data EURUSD 1.1 1.2, a newline, then GBP, the 14-character line
                // goes to ProcessPart and lastPos becomes 15. The three bytes of GBP are moved to
                // the front, _bufferOffset becomes 3, and the next read fills from index 3 with
                // 1021 bytes of space.
                if (lastPos != packet.Length)
                {
                    Array.Copy(_buffer, lastPos, _buffer, 0, packet.Length - lastPos);
                }

                _bufferOffset = packet.Length - lastPos;
                _bufferSize = _buffer.Length - _bufferOffset;

                _netStream.BeginRead(_buffer, _bufferOffset, _bufferSize, ReceiveCallback, null);
            }

            catch (ObjectDisposedException)
            {
                // Socket closed
            }

            catch (NullReferenceException)
            {
                // Socket closed
            }

            catch (SocketException)
            {
                // A stream disposed or nulled by Disconnect ends the loop quietly in the two
                // catches above; any other failure reconnects.
                Reconnect();
            }

            catch (Exception)
            {
                Reconnect();
            }
        }

        /// <summary>
        /// Splits on single spaces, so only lines with exactly three fields count, and a parse
        /// failure on bid or ask drops the line silently. Numbers use the invariant culture with a
        /// dot as decimal separator, and each tick is stamped with the local receive time.
        /// </summary>
        void ProcessPart(string part)
        {
            var parts = part.Split(' ');
            if (parts.Length == 3)
            {
                try
                {
                    string symbol = parts[0];
                    double bid = double.Parse(parts[1], NumberFormatInfo.InvariantInfo);
                    double ask = double.Parse(parts[2], NumberFormatInfo.InvariantInfo);

                    if (Tick != null)
                        Tick(this, new TickEventArgs(symbol, bid, ask, DateTime.Now));
                }
                catch
                {
                    // not valid
                }
            }
        }

        // Events

        public event EventHandler<TickEventArgs> Tick;

    }
}
