/*
 * Polls service status on a timer and holds the auto-restart switch that ServiceActions turns off
 * around requested stops and restarts. The timer fires once at construction and then every
 * intervalSeconds. Each tick reads all integrations and runs CheckAllStatus on a BackgroundWorker,
 * waiting there for its start tasks so the timer thread is not held. The switch and the
 * cancellation source are static, shared by all instances and by the static SetAutoRestartDelay,
 * so a worker must be constructed before that method is called.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Integrate.SharedFunctions;

namespace IntegrateManagerService
{
    public class ServiceRestartWorker : IServiceRestartWorker, IDisposable
    {
        private readonly RunningStorage _store;
        private readonly Log _log;
        private readonly IServiceActions _serviceActions;

        /// <summary>
        /// Replaced by each constructor call. Dispose cancels it, which affects delays scheduled
        /// through any instance.
        /// </summary>
        private static CancellationTokenSource _cancellationTokenSource;

        private readonly Timer _intervalTimer;

        private static bool _autoRestartServices;

        public ServiceRestartWorker(RunningStorage store, Log log, IServiceActions serviceActions, int intervalSeconds)
        {
            log.DebugLogMessage($"ServiceRestartWorker", $"Starting service checker");
            _cancellationTokenSource = new CancellationTokenSource();
            _store = store;
            _log = log;
            _serviceActions = serviceActions;

            _autoRestartServices = true;
            _intervalTimer = new Timer(
                x =>
                {
                    _store.GetAllIntegrations(out var allIntegrations);
                    var statusCheckWorker = new System.ComponentModel.BackgroundWorker();
                    statusCheckWorker.DoWork += (o, e) => 
                    { 
                        // The switch is read when the tick's work starts. WaitAll rethrows a
                        // failed or cancelled start task as an AggregateException, which reaches
                        // RunWorkerCompleted as e.Error and is logged.
                        Task.WaitAll(_serviceActions.CheckAllStatus(allIntegrations.ToArray(), _autoRestartServices)); 
                        return;
                    };
                    statusCheckWorker.RunWorkerCompleted += (o, e) =>
                    {
                        if (e.Error != null)
                        {
                            _log.LogError($"ServiceRestartWorker", $"Service status check failed. Exception: {e.Error}");
                        }
                    };
                    statusCheckWorker.RunWorkerAsync();
                    return;

                }, null, TimeSpan.Zero, TimeSpan.FromSeconds(intervalSeconds)
            );
        }


        /// <summary>
        /// Disposing the timer stops further ticks, but a check already running on its
        /// BackgroundWorker still finishes.
        /// </summary>
        public void Dispose()
        {
            _intervalTimer.Dispose();
            _cancellationTokenSource.Cancel();
        }

        public void EnableAutoRestart()
        {
            _autoRestartServices = true;
        }

        /// <summary>
        /// Example: delaySeconds 30 turns auto-restart off now and back on about 30 seconds later.
        /// Status checks in between still update statuses but start nothing.
        /// </summary>
        public static void SetAutoRestartDelay(int delaySeconds)
        {
            _autoRestartServices = false;
            var task = new Task(
                       async (token) =>
                       {
                           await Task.Delay(delaySeconds * 1000);
                           // A worker disposed during the delay leaves auto-restart off.
                           if (!((CancellationToken)token).IsCancellationRequested)
                           {
                               _autoRestartServices = true;
                           }
                           return;
                       }
                       , _cancellationTokenSource.Token
                       );
            task.Start();
        }
    }
}
