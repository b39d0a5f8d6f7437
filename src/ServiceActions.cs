/*
 * Carries out service and tool control for the manager. It starts, stops and restarts named
 * services through the injected controller, and it polls process lists to refresh each stored
 * integration's status and auto-start the ones that have stopped. It also downloads, installs and
 * rolls back updates under C:\Mivabex. Status checks write back to the shared RunningStorage, and
 * the start attempts they make run as tasks tied to one cancellation source, which
 * CancelActionsInProgress trips. A stop or restart with a positive delay pauses the auto-restart
 * flag held by ServiceRestartWorker, so a scheduled status check does not start the service again
 * at once. InstallApplications expects the folder and archive layout that DownloadUpdate produces
 * under C:\Mivabex\Updates, and it deletes both after installing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Integrate.SharedFunctions;
using Integrate.SharedFunctions.Exceptions;
using Integrate.SharedSchemas.ServiceManagement;

namespace IntegrateManagerService
{
    public class ServiceActions : IServiceActions
    {
        private readonly Log _log;
        private readonly RunningStorage _store;
        private readonly IMivabexServiceController _controller;
        private readonly IUpdateHandler _updateHandler;
        private readonly IFileManager _fileManager;

        /// <summary>
        /// Shared by every start task that CheckAllStatus queues. Once cancelled it stays
        /// cancelled, so any start task queued afterwards is cancelled before it runs, and
        /// auto-starting from this instance stops for good.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public ServiceActions(RunningStorage store, Log log, IMivabexServiceController controller, IUpdateHandler updateHandler, IFileManager fileManager)
        {
            _log = log;
            _store = store;
            _controller = controller;
            _updateHandler = updateHandler;
            _fileManager = fileManager;
        }

        /// <summary>
        /// Only start tasks that have not begun are affected. The token goes to Task.Run but not to
        /// the controller call, so a start already in progress carries on.
        /// </summary>
        public void CancelActionsInProgress()
        {
            _cancellationTokenSource.Cancel();
        }

        public Task StartService(string processName, double maxTimeoutSeconds = 60)
        {
            return _controller.StartService(processName, maxTimeoutSeconds);
        }

        public Task StartServiceWithException(string processName, double maxTimeoutSeconds = 60)
        {
            return _controller.StartServiceWithException(processName, maxTimeoutSeconds);
        }

        /// <summary>
        /// A positive delay turns auto-restart off for that many seconds before stopping, so status
        /// checks do not start the service again in the meantime. With 0 the flag is left as it is.
        /// </summary>
        public Task StopService(string processName, int delayServiceRestartSeconds = 0)
        {
            if (delayServiceRestartSeconds > 0)
            {
                ServiceRestartWorker.SetAutoRestartDelay(delayServiceRestartSeconds);
            }
            return _controller.StopService(processName, delayServiceRestartSeconds);
        }

        /// <summary>
        /// Checks each of the five known process names and asks the controller to stop only those
        /// with at least one running process. The stop tasks are discarded rather than awaited, so
        /// this returns as soon as the requests are issued and their failures are not observed
        /// here. Auto-restart is not paused by this method.
        /// </summary>
        public async Task StopAllServices()
        {
            if (Process.GetProcessesByName(MivabexServices.Integrate) is Process[] integrationsProcesses && integrationsProcesses.Length > 0)
            {
                _ = _controller.StopService(MivabexServices.Integrate, 0);
            }

            if (Process.GetProcessesByName(MivabexServices.EmisWeb) is Process[] emisProcesses && emisProcesses.Length > 0)
            {
                _ = _controller.StopService(MivabexServices.EmisWeb, 0);
            }

            if (Process.GetProcessesByName(MivabexServices.SystmOne) is Process[] systmOneProcesses && systmOneProcesses.Length > 0)
            {
                _ = _controller.StopService(MivabexServices.SystmOne, 0);
            }

            if (Process.GetProcessesByName(MivabexServices.VisionAeros) is Process[] visionProcesses && visionProcesses.Length > 0)
            {
                _ = _controller.StopService(MivabexServices.VisionAeros, 0);
            }

            if (Process.GetProcessesByName(MivabexServices.Calling) is Process[] callingProcesses && callingProcesses.Length > 0)
            {
                _ = _controller.StopService(MivabexServices.Calling, 0);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Same delay rule as StopService: a positive delay pauses auto-restart first, then the
        /// delay and the timeout go to the controller unchanged.
        /// </summary>
        public Task RestartService(string processName, int delayServiceRestartSeconds = 0, double maxTimeoutSeconds = 60)
        {
            if (delayServiceRestartSeconds > 0)
            {
                ServiceRestartWorker.SetAutoRestartDelay(delayServiceRestartSeconds);
            }
            return _controller.RestartService(processName, delayServiceRestartSeconds, maxTimeoutSeconds);
        }

        /// <summary>
        /// Sets each integration's status from whether any process with its ProcessName exists,
        /// saves the results and returns the start tasks it queued so the caller can wait on them.
        /// Trace: a stopped, unlocked integration with autoRestart true is marked Status false and
        /// ErrorStatus true and gets one start task. The same integration with LockStatus true is
        /// only marked. A running one is marked Status true and ErrorStatus false, and any lock on
        /// it is cleared.
        /// </summary>
        public Task[] CheckAllStatus(IntegrationStorage[] allIntegrations, bool autoRestart)
        {
            var updatedIntegrations = new System.Collections.Generic.List<IntegrationStorage>();
            var tasks = new System.Collections.Generic.List<Task>();
            try
            {
                // Iterates a copy of the array, so changes made to the passed array during the
                // loop do not affect it.
                foreach (var integration in allIntegrations.ToArray())
                {
                    Process[] process = Process.GetProcessesByName(integration.ProcessName);
                    IntegrationStorage newStatus = new IntegrationStorage();
                    if (process.Count() > 0) // Process is running
                    {
                        // Logs only on a change from stopped to running, so a service that stays
                        // up writes no log line on each tick.
                        if (integration.Status == false)
                        {
                            _log.LogMessage($"ServiceActions : CheckAllStatus", $"{integration.ProcessName} status: Running.");
                        }
                        newStatus = integration;
                        newStatus.Status = true;
                        newStatus.ErrorStatus = false;

                        // A lock set by a requested stop or restart is released once the process
                        // is seen running again, which lets later checks auto-start it if it
                        // stops.
                        if (integration.LockStatus == true)
                        {
                            newStatus.LockStatus = false;
                        }

                        updatedIntegrations.Add(newStatus);
                    }
                    else // process if not running
                    {
                        newStatus = integration;
                        newStatus.Status = false;
                        newStatus.ErrorStatus = true;
                        updatedIntegrations.Add(newStatus);

                        // Locked integrations were stopped on request, so they are never
                        // auto-started here.
                        if (integration.LockStatus == false)
                        {
                            if (autoRestart)
                            {
                                _log.LogMessage($"ServiceActions : CheckAllStatus", $"{integration.ProcessName} is not running, attempting to start service.");
                                // Each start runs on its own task with a 60-second timeout. The
                                // task is returned rather than awaited, so several services can
                                // start in parallel.
                                tasks.Add(Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Only a MivabexException is caught inside the task. Any
                                        // other exception faults the task and surfaces through the
                                        // caller's Task.WaitAll.
                                        await _controller.StartService(integration.ProcessName, 60);
                                    }
                                    catch (MivabexException e)
                                    {
                                        _log.LogError($"ServiceActions : CheckAllStatus", $"Failed to start {integration.ProcessName}. Exception: {e}");
                                        return;
                                    }
                                    _log.LogMessage($"ServiceActions : CheckAllStatus", $"{integration.ProcessName} started successfully.");
                                    return;
                                }, _cancellationTokenSource.Token));
                            }

                        }
                    }
                }
                // Results are saved only after the whole loop has run. An exception partway
                // through skips every save for this pass, although tasks already queued are still
                // returned.
                foreach (var integration in updatedIntegrations)
                {
                    _store.UpdateIntegration(integration);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller gets whatever tasks were queued
                // before the failure.
                _log.LogError($"ServiceActions : CheckAllStatus", $"Unknown exception thrown when attempting to check all service statuses. Error: { e}");
            }
            return tasks.ToArray();
        }

        /// <summary>
        /// Example: appName "Tool" downloads into C:\Mivabex\Updates\, expects Tool.zip there and
        /// extracts it to C:\Mivabex\Updates\Tool, after first deleting any older Tool.zip. Any
        /// failure is logged and not rethrown, so the returned task completes normally even when
        /// nothing was extracted.
        /// </summary>
        public async Task DownloadUpdate(string url, string appName)
        {
            var updatePath = @"C:\Mivabex\Updates\";
            var updateArchive = $@"{updatePath}{appName}.zip";
            var extractedUpdateDirectory = $@"{updatePath}{appName}";

            try
            {
                _log.DebugLogMessage($"ServiceActions : DownloadUpdate", "Cleaning prior updates...");
                if (System.IO.File.Exists(updateArchive))
                {
                    _fileManager.DeleteFile(updateArchive);
                }

                _log.DebugLogMessage($"ServiceActions : DownloadUpdate", "Downloading new update files...");
                await _fileManager.DownloadFilesAsync(url, true, updatePath);

                _log.DebugLogMessage($"ServiceActions : DownloadUpdate", "Unzipping downloaded archive...");
                // The archive path is fixed by appName, so the downloaded file must be named
                // {appName}.zip for this step to find it.
                _fileManager.UnzipFiles(updateArchive, extractedUpdateDirectory);
            }
            catch (Exception e)
            {
                _log.LogError($"ServiceActions : DownloadUpdate", $"Unknown exception thrown when attempting to install updates. Error: { e}");
            }
        }

        /// <summary>
        /// Launches the updater with -install and returns without waiting. Disposing the Process
        /// object releases only the handle, not the started process, and the updater's exit code or
        /// failure is not seen here.
        /// </summary>
        public void InstallServices()
        {
            using (var updater = new Process
            {
                StartInfo =
                {
                    FileName = $@"C:\Mivabex\Integrate\Tools\ManagerUpdater\{MivabexServices.ManagerUpdater}.exe",
                    Arguments = $@"-install"
                }
            })
            {
                updater.Start();
            }

            _log.LogMessage($"ServiceActions : InstallServices", "Started ManagerUpdater.exe. It will update and restart the IntegrateManagerService.");
        }

        /// <summary>
        /// For each app, installs it through the update handler, then deletes
        /// C:\Mivabex\Updates\{app} and {app}.zip, the paths that DownloadUpdate fills. There is no
        /// try block, so an exception on one app stops the loop, leaves later apps uninstalled and
        /// propagates to the caller.
        /// </summary>
        public void InstallApplications(string[] apps)
        {
            foreach (var app in apps)
            {
                // App folder path
                var appFolderName = $@"C:\Mivabex\Updates\{app}";
                var downloadarchiveName = $@"{appFolderName}.zip";

                // Install Tool
                _updateHandler.InstallTool(app);

                _fileManager.DeleteDirectory(appFolderName, true);
                _log.DebugLogMessage("ServiceActions : InstallApplications", "Clean up.. Delete folder: " + appFolderName);
                _fileManager.DeleteFile(downloadarchiveName);
                _log.DebugLogMessage("ServiceActions : InstallApplications", "Clean up.. Delete downloaded file: " + downloadarchiveName);
            }
        }

        /// <summary>
        /// Each tool is killed before its files are restored so its files can be replaced. The
        /// updater starts with "-rollback" once the restores have finished, even when neither
        /// backup folder exists.
        /// </summary>
        public void RollbackToBackups()
        {
            // RestoreBackup is waited on synchronously, so its exceptions arrive wrapped in an
            // AggregateException and are not caught in this method.
            if (_fileManager.DoesDirectoryExist($@"C:\Mivabex\Backups\{MivabexServices.ManagerUpdater}\"))
            {
                _log.DebugLogMessage("ServiceActions : RollbackToBackups", "Rolling back " + MivabexServices.ManagerUpdater);

                // StopTool logs and swallows kill failures, so the restore still goes ahead even
                // if a process could not be killed.
                StopTool(MivabexServices.ManagerUpdater);
                _updateHandler.RestoreBackup(@"C:\Mivabex\", MivabexServices.ManagerUpdater, $@"C:\Mivabex\Integrate\Tools\{MivabexServices.ManagerUpdater}\").Wait();
            }

            if (_fileManager.DoesDirectoryExist($@"C:\Mivabex\Backups\{MivabexServices.ApplicationManager}\"))
            {
                _log.DebugLogMessage("ServiceActions : RollbackToBackups", "Rolling back " + MivabexServices.ApplicationManager);

                StopTool(MivabexServices.ApplicationManager);
                _updateHandler.RestoreBackup(@"C:\Mivabex\", MivabexServices.ApplicationManager, $@"C:\Mivabex\Integrate\Tools\{MivabexServices.ApplicationManager}\").Wait();
            }

            using (var updater = new Process
            {
                StartInfo =
                {
                    FileName = $@"C:\Mivabex\Integrate\Tools\ManagerUpdater\{MivabexServices.ManagerUpdater}.exe",
                    Arguments = $@"-rollback"
                }
            })
            {
                updater.Start();
            }

            _log.LogMessage($"ServiceActions : InstallServices", "Started ManagerUpdater.exe. It will rollback all services and applications.");
        }

        /// <summary>
        /// Kills every process with this name and waits for each one to exit. The try covers the
        /// whole loop, so an error on one process skips the rest and is only logged.
        /// </summary>
        public void StopTool(string appName)
        {
            try
            {
                foreach (var process in Process.GetProcessesByName(appName))
                {
                    process.Kill();
                    process.WaitForExit();
                    process.Dispose();
                }
            }
            catch (Exception e)
            {
                _log.LogError($"ServiceActions : StopTool", $"Unknown exception thrown when stopping console application. Error: { e}");
            }
        }

        /// <summary>
        /// A null args starts the file with no arguments. The returned Process is not kept, and
        /// start errors are only logged.
        /// </summary>
        public void StartTool(string path, string args = null)
        {
            try
            {
                Process.Start(path, args);
            }
            catch (Exception e)
            {
                _log.LogError($"ServiceActions : StartTool", $"Unknown exception thrown when starting console application. Error: { e}");
            }
        }
    }
}
