// Replaces the maker's shared library Integrate.SharedFunctions on this machine: a small working
// stand-in written from the manager's callers.
using System.Threading;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// One signal for the whole process: worker loops wait on it between passes, and
    /// NotifyAllThreads wakes them all so they can end.
    /// </summary>
    public class IntegrateServiceMonitor
    {
        private readonly ManualResetEventSlim _notified = new ManualResetEventSlim(false);

        public static IntegrateServiceMonitor Instance { get; } = new IntegrateServiceMonitor();

        private IntegrateServiceMonitor()
        {
        }

        /// <summary>
        /// Arms the monitor: waits block again until the next NotifyAllThreads.
        /// </summary>
        public void Initialize()
        {
            _notified.Reset();
        }

        public void NotifyAllThreads()
        {
            _notified.Set();
        }

        /// <summary>
        /// Waits up to the given time; true when the threads have been notified to end.
        /// </summary>
        public bool Wait(int milliseconds)
        {
            return _notified.Wait(milliseconds);
        }
    }
}
