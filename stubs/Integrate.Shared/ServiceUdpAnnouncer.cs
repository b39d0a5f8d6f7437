// Replaces the maker's shared library Integrate.SharedFunctions on this machine: a small working
// stand-in written from the manager's callers.
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Integrate.SharedSchemas;
using Newtonsoft.Json;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Sends the app's name and port as one UDP datagram to 127.0.0.1:{port} every few seconds, so
    /// other integrate apps on this machine find it.
    /// </summary>
    public class ServiceUdpAnnouncer
    {
        private readonly int _port;
        private readonly string _name;
        private readonly Log _log;
        private readonly BaseGlobalSettings _settings;
        private readonly CancellationTokenSource _cancellationTokenSource;

        public ServiceUdpAnnouncer(int port, string name, Log log, BaseGlobalSettings settings, CancellationTokenSource cancellationTokenSource)
        {
            _port = port;
            _name = name;
            _log = log;
            _settings = settings;
            _cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Announces until the monitor notifies or the token source is cancelled.
        /// </summary>
        public void Announce()
        {
            var message = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(new { name = _name, port = _settings.GetPort() }));
            using (var client = new UdpClient())
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        client.Send(message, message.Length, "127.0.0.1", _port);
                    }
                    catch (SocketException e)
                    {
                        _log.LogError(nameof(ServiceUdpAnnouncer) + " : Announce", $"Announcement failed: {e.Message}");
                    }
                    if (IntegrateServiceMonitor.Instance.Wait(5000))
                    {
                        break;
                    }
                }
            }
        }
    }
}
