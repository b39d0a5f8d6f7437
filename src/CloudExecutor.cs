/*
 * Polls the cloud server for the service-management requests queued for this client and carries
 * each out through IServiceActions. Start runs the loop on the calling thread: each pass fetches
 * the pending requests, runs them one at a time in the order returned, then waits on the
 * process-wide monitor for up to 30 seconds. The server URL comes from the Integrate settings file
 * and the client id from RunningStorage, where SettingsParser saves it, so nothing is fetched
 * until both are known. A failed fetch or a failed request is logged and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Integrate.SharedFunctions;
using Integrate.SharedSchemas.ServiceManagement;

namespace IntegrateManagerService
{
    /// <summary>
    /// Every 30 seconds fetches the requests that the cloud server queues for this client and runs
    /// them in order through the service actions.
    /// </summary>
    public class CloudExecutor
    {
        private const string IntegrateSettingsPath = @"C:\Mivabex\Integrate\Settings\IntegrateServiceSettings.json";

        private readonly RunningStorage _store;
        private readonly Log _log;
        private readonly NetworkManager _networkManager;
        private readonly SharedSettingsWorker _settingsWorker;
        private readonly IServiceActions _serviceActions;
        private readonly CancellationTokenSource _cancellationTokenSource;

        public CloudExecutor(RunningStorage store, Log log, NetworkManager networkManager, IFileManager fileManager, IServiceActions serviceActions, CancellationTokenSource cancellationTokenSource)
        {
            _store = store;
            _log = log;
            _networkManager = networkManager;
            // Built here from the injected file manager, as SettingsParser builds its own.
            _settingsWorker = new SharedSettingsWorker(log, fileManager);
            _serviceActions = serviceActions;
            _cancellationTokenSource = cancellationTokenSource;
        }

        public void Start()
        {
            // Cancellation is checked only between passes, so a pass already under way finishes
            // first.
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Wait blocks this thread for the whole pass, and a fault inside it arrives
                    // wrapped in an AggregateException, whose text the catch below logs with the
                    // inner exception.
                    ExecutePendingRequests().Wait();
                }
                catch (Exception e)
                {
                    _log.LogError(nameof(CloudExecutor) + " : Start", $"Failed to fetch cloud requests. Exception: {e}");
                }
                // A true result ends the loop at once; otherwise the next pass starts after at
                // most 30000 ms.
                if (IntegrateServiceMonitor.Instance.Wait(30000))
                {
                    break;
                }
            }
            _log.DebugLogMessage(nameof(CloudExecutor) + " : Start", "Cloud executor stopped");
        }

        /// <summary>
        /// Needs the Integrate settings' server url and the stored client id; a request that fails
        /// is logged and the rest still run.
        /// </summary>
        private async Task ExecutePendingRequests()
        {
            // Read again on every pass, so a changed server URL is used on the next fetch; the ?.
            // gives a null URL when the settings cannot be read.
            var serverUrl = _settingsWorker.GetIntegrateServiceSettings(IntegrateSettingsPath)?.ServerUrl;
            var clientId = _store.GetID();
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(clientId))
            {
                _log.DebugLogMessage(nameof(CloudExecutor) + " : ExecutePendingRequests", "No server url or client id yet. No cloud requests fetched");
                return;
            }
            // With server URL S and client id C the GET goes to S/clients/C/requests; if it
            // throws, the exception leaves this method and ends the pass, and Start logs it.
            var requests = await _networkManager.GetAsync<List<ServiceManagementRequest>>($"{serverUrl}/clients/{clientId}/requests");
            // A null result, such as a JSON null body, counts as no requests.
            foreach (var request in requests ?? new List<ServiceManagementRequest>())
            {
                try
                {
                    // Awaited one at a time, so requests run in server order and each finishes
                    // before the next starts; the catch keeps one failure from skipping the rest.
                    await Execute(request);
                }
                catch (Exception e)
                {
                    _log.LogError(nameof(CloudExecutor) + " : ExecutePendingRequests", $"Cloud request {request.RequestType} failed. Exception: {e}");
                }
            }
        }

        private async Task Execute(ServiceManagementRequest request)
        {
            // With no body the name logs as null; only Rollback and the unknown case then run
            // without reading RequestBody, so any other type fails here and is logged by the
            // caller.
            var name = request.RequestBody?.ServiceName;
            _log.LogMessage(nameof(CloudExecutor) + " : Execute", $"Cloud request: {request.RequestType} {request.RequestBody?.Action} {name}");
            // Matching is exact, case-sensitive string equality, so a ServiceControl with any
            // other action falls through to the unknown branch.
            if (request.RequestType == ServiceManagementRequestType.ServiceControl && request.RequestBody.Action == ServiceManagementActions.Start)
            {
                // Any exception it raises reaches the catch in ExecutePendingRequests and is
                // logged against this request.
                await _serviceActions.StartServiceWithException(name);
            }
            else if (request.RequestType == ServiceManagementRequestType.ServiceControl && request.RequestBody.Action == ServiceManagementActions.Stop)
            {
                // DelayActionInSeconds is 0 when the JSON omits it.
                await _serviceActions.StopService(name, request.RequestBody.DelayActionInSeconds);
            }
            else if (request.RequestType == ServiceManagementRequestType.ServiceControl && request.RequestBody.Action == ServiceManagementActions.Restart)
            {
                await _serviceActions.RestartService(name, request.RequestBody.DelayActionInSeconds);
            }
            else if (request.RequestType == ServiceManagementRequestType.TriggerUpdate)
            {
                // A tool such as ApplicationManager: replaced in place and started again.
                await _serviceActions.DownloadUpdate(request.RequestBody.Url, name);
                // Runs only once the download has finished without throwing, so a failed download
                // leaves the tool running. For a name X the start path is
                // C:\Mivabex\Integrate\Tools\X\X.exe.
                _serviceActions.StopTool(name);
                _serviceActions.InstallApplications(new[] { name });
                _serviceActions.StartTool($@"C:\Mivabex\Integrate\Tools\{name}\{name}.exe");
            }
            else if (request.RequestType == ServiceManagementRequestType.InstallIntegration)
            {
                // The updater replaces and restarts the services, this one included.
                await _serviceActions.DownloadUpdate(request.RequestBody.Url, name);
                // Reached only after a successful download, so a failed download cancels nothing
                // and installs nothing.
                _serviceActions.CancelActionsInProgress();
                _serviceActions.InstallServices();
            }
            else if (request.RequestType == ServiceManagementRequestType.Rollback)
            {
                // Needs no body, so it runs even when RequestBody is null.
                _serviceActions.RollbackToBackups();
            }
            else
            {
                // Covers GetServices, LocalInstall and any unlisted type; the request is only
                // logged.
                _log.LogMessage(nameof(CloudExecutor) + " : Execute", $"Skipping unknown cloud request: {request.RequestType}");
            }
        }
    }
}
