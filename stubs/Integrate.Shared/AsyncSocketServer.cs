// Replaces the maker's shared library Integrate.SharedFunctions on this machine: a small working
// stand-in written from the manager's callers.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// TCP server on loopback: each connection is read on its own thread and every message received
    /// is handed to ParseReceivedMessage; the connection stays open until the client closes it.
    /// </summary>
    public abstract class AsyncSocketServer
    {
        private readonly CancellationTokenSource _cancellationTokenSource;
        private TcpListener _listener;

        protected Log RunningLog { get; set; }

        protected AsyncSocketServer(Log log, CancellationTokenSource cancellationTokenSource)
        {
            RunningLog = log;
            _cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
        }

        protected abstract void ParseReceivedMessage(Socket socketHandler, string socketReceivedString);

        /// <summary>
        /// Listens on 127.0.0.1 and blocks until Stop or cancellation.
        /// </summary>
        public void StartListening(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            _cancellationTokenSource.Token.Register(Stop);
            RunningLog.LogMessage(nameof(AsyncSocketServer) + " : StartListening", $"Listening on 127.0.0.1:{port}");
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                Socket socket;
                try
                {
                    socket = _listener.AcceptSocket();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    break;
                }
                new Thread(() => Receive(socket)) { IsBackground = true }.Start();
            }
            RunningLog.LogMessage(nameof(AsyncSocketServer) + " : StartListening", "Stopped listening");
        }

        public void Stop()
        {
            _listener?.Stop();
        }

        private void Receive(Socket socket)
        {
            var buffer = new byte[65536];
            try
            {
                int read;
                while ((read = socket.Receive(buffer)) > 0)
                {
                    ParseReceivedMessage(socket, Encoding.ASCII.GetString(buffer, 0, read));
                }
            }
            catch (SocketException e)
            {
                RunningLog.DebugLogMessage(nameof(AsyncSocketServer) + " : Receive", $"Connection ended: {e.Message}");
            }
            socket.Close();
        }
    }
}
