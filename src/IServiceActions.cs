/*
 * Declares the service operations the manager performs: starting, stopping and restarting services
 * by process name, checking status with optional auto restart, downloading updates, installing,
 * rolling back, and starting or stopping tools. Timeouts are in seconds and default to 60; restart
 * delays default to 0.
 */
using System.Threading.Tasks;

namespace IntegrateManagerService
{
    public interface IServiceActions
    {
        void CancelActionsInProgress();
        Task StartService(string processName, double maxTimeoutSeconds = 60);
        Task StartServiceWithException(string processName, double maxTimeoutSeconds = 60);
        Task StopService(string processName, int delayServiceRestartSeconds = 0);
        Task RestartService(string processName, int delayServiceRestartSeconds = 0, double maxTimeoutSeconds = 60);
        Task[] CheckAllStatus(IntegrationStorage[] allIntegrations, bool autoRestart);
        Task DownloadUpdate(string url, string appName);
        void InstallServices();
        void InstallApplications(string[] apps);
        void RollbackToBackups();
        void StopTool(string appName);
        void StartTool(string path, string args = null);
        Task StopAllServices();
    }
}
