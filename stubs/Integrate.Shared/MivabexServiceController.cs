// Replaces the maker's shared library Integrate.SharedFunctions on this machine: a small working
// stand-in written from the manager's callers. With no Windows service manager here, a service is
// the program of that name on PATH.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Integrate.SharedFunctions.Exceptions;

namespace Integrate.SharedFunctions
{
    public interface IMivabexServiceController
    {
        Task StartService(string serviceName, double maxTimeoutSeconds);
        Task StartServiceWithException(string serviceName, double maxTimeoutSeconds);
        Task StopService(string serviceName, int delaySeconds);
        Task RestartService(string serviceName, int delaySeconds, double maxTimeoutSeconds);
    }

    /// <summary>
    /// Starts, stops and restarts services; every task returned is already running.
    /// </summary>
    public class MivabexServiceController : IMivabexServiceController
    {
        private readonly Log _log;
        private readonly CancellationTokenSource _cancellationTokenSource;

        public MivabexServiceController(Log log, CancellationTokenSource cancellationTokenSource)
        {
            _log = log;
            _cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Logs a failure to start instead of throwing it.
        /// </summary>
        public Task StartService(string serviceName, double maxTimeoutSeconds)
        {
            return Task.Run(() => StartLogged(serviceName, maxTimeoutSeconds));
        }

        public Task StartServiceWithException(string serviceName, double maxTimeoutSeconds)
        {
            return Task.Run(() => Start(serviceName, maxTimeoutSeconds));
        }

        /// <summary>
        /// Stops at once; the delay is the caller's pause of auto-restart.
        /// </summary>
        public Task StopService(string serviceName, int delaySeconds)
        {
            return Task.Run(() => Stop(serviceName));
        }

        public Task RestartService(string serviceName, int delaySeconds, double maxTimeoutSeconds)
        {
            return Task.Run(async () =>
            {
                Stop(serviceName);
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                await StartLogged(serviceName, maxTimeoutSeconds);
            });
        }

        private async Task StartLogged(string serviceName, double maxTimeoutSeconds)
        {
            try
            {
                await Start(serviceName, maxTimeoutSeconds);
            }
            catch (MivabexServiceException e)
            {
                _log.LogError(nameof(MivabexServiceController) + " : StartService", e.ToString());
            }
        }

        /// <summary>
        /// Runs the program unless it already runs, then waits until it is seen or the timeout passes.
        /// </summary>
        private async Task Start(string serviceName, double maxTimeoutSeconds)
        {
            if (!IsRunning(serviceName))
            {
                _log.LogMessage(nameof(MivabexServiceController) + " : Start", $"Starting {serviceName}");
                try
                {
                    Process.Start(new ProcessStartInfo(serviceName) { UseShellExecute = false }).Dispose();
                }
                catch (Exception e)
                {
                    throw new MivabexServiceException($"Failed to start {serviceName}", e);
                }
            }
            var deadline = DateTime.Now.AddSeconds(maxTimeoutSeconds);
            while (!IsRunning(serviceName))
            {
                if (DateTime.Now > deadline || _cancellationTokenSource.IsCancellationRequested)
                {
                    throw new MivabexServiceException($"{serviceName} was not running after {maxTimeoutSeconds} seconds");
                }
                await Task.Delay(250);
            }
        }

        /// <summary>
        /// Kills every process of that name and waits for each to exit.
        /// </summary>
        private void Stop(string serviceName)
        {
            _log.LogMessage(nameof(MivabexServiceController) + " : Stop", $"Stopping {serviceName}");
            foreach (var process in Process.GetProcessesByName(serviceName))
            {
                using (process)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        private static bool IsRunning(string serviceName)
        {
            var processes = Process.GetProcessesByName(serviceName);
            foreach (var process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }
    }
}
