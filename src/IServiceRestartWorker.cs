/*
 * IntegrateManagerService.Terminate calls Dispose on this when the service stops.
 */
namespace IntegrateManagerService
{
    public interface IServiceRestartWorker
    {
        void EnableAutoRestart();
        void Dispose();
    }
}
