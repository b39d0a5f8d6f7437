/*
 * Drives real service processes through the manager: a SocketListener on loopback port 6662
 * receives ServiceControl, GetServices and LocalInstall messages, while CheckAllStatus and
 * StopAllServices are called on ServiceActions directly. Register adds an integration to the
 * shared store and, when asked, starts it and waits for its process. Tests then watch processes by
 * name with WaitUntil. The constructor returns only once the listener answers GetServices, and
 * Dispose stops the listener, disposes the restart worker and stops each of the five named
 * services.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using Xunit;

namespace IntegrateManagerService.Tests
{
    /// <summary>
    /// Service control over the socket API and the status checks of auto-restart, with the
    /// stand-in services on PATH.
    /// </summary>
    public class ServiceControlTests : IDisposable
    {
        /// <summary>
        /// Distinct from the 6661 and 6663 used by the other socket tests.
        /// </summary>
        private const int Port = 6662;
        /// <summary>
        /// Each name here is stopped in Dispose, whether or not the test started it.
        /// </summary>
        private static readonly string[] _names = { "IntegrateService", "IntegrateEmisWebService", "IntegrateSystmOneService", "IntegrateVisionAerosService", "IntegrateCallingService" };

        /// <summary>
        /// Shared by the listener and ServiceActions, so what Register adds is what GetServices and
        /// the status checks see.
        /// </summary>
        private readonly RunningStorage _store = new RunningStorage(TestHelpers.Log);
        private readonly ServiceActions _actions;
        private readonly SocketListener _listener;
        private readonly ServiceRestartWorker _restartWorker;

        public ServiceControlTests()
        {
            TestHelpers.UseStandInServices();
            TestHelpers.InstallUpdater();
            var controller = new MivabexServiceController(TestHelpers.Log, new CancellationTokenSource());
            var fileManager = new FileManager(TestHelpers.Log);
            // A real controller and update handler, unlike SettingsTests, which passes null for
            // both.
            _actions = new ServiceActions(_store, TestHelpers.Log, controller, new UpdateHandler(controller, TestHelpers.Log), fileManager);
            // A delayed restart pauses auto-restart on the worker's token, so one is built as OnStart
            // builds it; its first pass runs at once, on a store of its own that is empty.
            _restartWorker = new ServiceRestartWorker(new RunningStorage(TestHelpers.Log), TestHelpers.Log, _actions, 3600);
            // Uses the same store and ServiceActions that the tests call directly, so a change
            // made over the socket shows up in both.
            _listener = new SocketListener(_store, TestHelpers.Log, new IPEndPoint(IPAddress.Loopback, Port), new SharedSettingsWorker(TestHelpers.Log, null), _actions);
            new Thread(_listener.Start) { IsBackground = true }.Start();
            // Send gives null without a reply and WaitUntil treats a refused connection as not
            // yet, so this blocks until the listener accepts and answers.
            Assert.True(TestHelpers.WaitUntil(() => TestHelpers.Send(Port, "{\"key\":\"Services\",\"requestType\":\"GetServices\"}") != null));
        }

        public void Dispose()
        {
            _listener.Stop();
            _restartWorker.Dispose();
            foreach (var name in _names)
            {
                // Stopping a service that was never started in this test is part of the cleanup
                // too.
                _actions.StopTool(name);
            }
            TestHelpers.Delete(@"C:\Mivabex\Logs\ManagerUpdater.log", @"C:\Mivabex\Integrate\Tools\ManagerUpdater\");
        }

        private IntegrationStorage Register(string name, int port, bool running)
        {
            _store.AddIntegration(new IntegrationStorage { ProcessName = name, Port = port });
            if (running)
            {
                // Waits for the start task, then checks that a process of that name exists.
                _actions.StartService(name).Wait();
                Assert.True(TestHelpers.IsRunning(name));
            }
            // Tests rely on this object showing later store changes, such as LockStatus after a
            // Stop.
            return _store.GetIntegration(name);
        }

        private static string Control(string action, string name, int delay = 0)
        {
            // Builds a ServiceControl request; for example Control with Stop and a name sends that
            // action with delayActionInSeconds 0, while the restart test passes 1.
            return TestHelpers.Send(Port, $"{{\"key\":\"Services\",\"requestType\":\"ServiceControl\",\"requestBody\":{{\"action\":\"{action}\",\"serviceName\":\"{name}\",\"delayActionInSeconds\":{delay}}}}}");
        }

        private void CheckAllStatus()
        {
            _store.GetAllIntegrations(out var all);
            // A snapshot of the stored integrations; Task.WaitAll blocks until the check finishes.
            Task.WaitAll(_actions.CheckAllStatus(all.ToArray(), true));
        }

        [Fact]
        public void StopKeepsAServiceStoppedUntilStartClearsTheLock()
        {
            var integration = Register("IntegrateEmisWebService", 8791, true);
            // The reply lists the stopped service with its port 8791.
            Assert.Contains("\"requestType\":\"Stop\",\"response\":[{\"name\":\"IntegrateEmisWebService\",\"port\":8791", Control("Stop", "IntegrateEmisWebService"));
            Assert.True(TestHelpers.WaitUntil(() => !TestHelpers.IsRunning("IntegrateEmisWebService")));
            // A check after the stop must not restart it, because the stop locked it.
            CheckAllStatus();
            Assert.False(TestHelpers.IsRunning("IntegrateEmisWebService"));
            Assert.True(integration.LockStatus);

            Assert.Contains("\"action\":true", Control("Start", "IntegrateEmisWebService"));
            Assert.True(TestHelpers.WaitUntil(() => TestHelpers.IsRunning("IntegrateEmisWebService")));
            CheckAllStatus();
            // The Start request plus the next check leave the service unlocked.
            Assert.False(integration.LockStatus);
            Assert.Contains("\"name\":\"IntegrateEmisWebService\",\"port\":8791,\"version\":null,\"state\":true", TestHelpers.Send(Port, "{\"key\":\"Services\",\"requestType\":\"GetServices\"}"));
            // With a service field the reply holds only that entry, in full: no version, state
            // true, problem and action false, status Online.
            Assert.Equal("{\"requestType\":\"GetServices\",\"response\":[{\"name\":\"IntegrateEmisWebService\",\"port\":8791,\"version\":null,\"state\":true,\"problem\":false,\"action\":false,\"status\":\"Online\"}]}", TestHelpers.Send(Port, "{\"key\":\"Services\",\"requestType\":\"GetServices\",\"service\":\"IntegrateEmisWebService\"}"));
        }

        [Fact]
        public void RestartWithADelayStopsAndStartsTheService()
        {
            Register("IntegrateService", 8790, true);
            // The process id before the restart, to tell the new process from the old one.
            var before = System.Diagnostics.Process.GetProcessesByName("IntegrateService").Single().Id;
            // A one-second delay, well inside WaitUntil's ten seconds.
            Assert.Contains("\"requestType\":\"Restart\"", Control("Restart", "IntegrateService", 1));
            Assert.True(TestHelpers.WaitUntil(() => System.Diagnostics.Process.GetProcessesByName("IntegrateService").Any(p => p.Id != before)));
            // The old process must be gone, not just joined by a new one.
            Assert.DoesNotContain(System.Diagnostics.Process.GetProcessesByName("IntegrateService"), p => p.Id == before);
        }

        [Fact]
        public void CheckAllStatusStartsAStoppedUnlockedIntegrationAndNotALockedOne()
        {
            Register("IntegrateCallingService", 8795, false);
            var systmOne = Register("IntegrateSystmOneService", 8792, false);
            // Set on the stored object, so the check sees a locked entry.
            systmOne.LockStatus = true;
            // One pass: the stopped unlocked service is started, the locked one stays stopped.
            CheckAllStatus();
            Assert.True(TestHelpers.IsRunning("IntegrateCallingService"));
            Assert.False(TestHelpers.IsRunning("IntegrateSystmOneService"));
        }

        [Fact]
        public void LocalInstallStartsTheUpdater()
        {
            Register("IntegrateService", 8790, false);
            // LocalInstall with local true answers action true for the stopped service, and the
            // updater is expected to log -install.
            Assert.Contains("\"requestType\":\"LocalInstall\",\"response\":[{\"name\":\"IntegrateService\",\"port\":8790,\"version\":null,\"state\":false,\"problem\":false,\"action\":true", TestHelpers.Send(Port, "{\"key\":\"Services\",\"requestType\":\"LocalInstall\",\"requestBody\":{\"serviceName\":\"IntegrateService\",\"local\":true}}"));
            Assert.True(TestHelpers.WaitUntil(() => TestHelpers.ReadUpdaterLog().Contains(" -install")));
        }

        [Fact]
        public async Task StopAllServicesStopsTheRunningOnes()
        {
            Register("IntegrateService", 8790, true);
            Register("IntegrateVisionAerosService", 8793, true);
            // Awaited, yet the processes may still be exiting, so the test polls for them.
            await _actions.StopAllServices();
            Assert.True(TestHelpers.WaitUntil(() => !TestHelpers.IsRunning("IntegrateService") && !TestHelpers.IsRunning("IntegrateVisionAerosService")));
        }
    }
}
