/*
 * Runs the manager service's OnStart and OnStop through a subclass, with the manager settings file
 * deleted before and after each test. The first test expects OnStart to write a settings template
 * with port 666 and answer GetServices on loopback with an empty list, then OnStop to finish
 * within ten seconds, close the port and log the manual stop. The second writes settings with port
 * 0 first and expects no listener at all.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using Xunit;

namespace IntegrateManagerService.Tests
{
    /// <summary>
    /// Start and stop of the service as the service manager runs them.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const string ManagerSettings = TestHelpers.SettingsFolder + "IntegrateManagerServiceSettings.json";

        /// <summary>
        /// Wrappers give the tests direct calls to OnStart and OnStop.
        /// </summary>
        private class HostedService : IntegrateManagerService
        {
            public void RunOnStart() => OnStart(new string[0]);
            public void RunOnStop() => OnStop();
        }

        public ServiceTests()
        {
            TestHelpers.Delete(ManagerSettings);
        }

        public void Dispose()
        {
            TestHelpers.Delete(ManagerSettings);
        }

        [Fact]
        public async Task StartWithoutSettingsWritesTemplateAnswersOnLoopbackAndStopEndsEveryThread()
        {
            var service = new HostedService();
            Assert.Equal("IntegrateManagerService", service.ServiceName);
            service.RunOnStart();
            try
            {
                // The template is written as indented JSON, so a space follows the colon.
                Assert.Contains("\"port\": 666", File.ReadAllText(Paths.Local(ManagerSettings)));
                Assert.True(TestHelpers.WaitUntil(() => TestHelpers.Send(666, "{\"key\":\"Services\",\"requestType\":\"GetServices\"}") == "{\"requestType\":\"GetServices\",\"response\":[]}"));
            }
            finally
            {
                // Run on another task so a hang loses the race against ten seconds instead of
                // blocking the test.
                var stop = Task.Run(() => service.RunOnStop());
                Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(10000)));
            }
            // After the stop nothing listens on 666, so the connect throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 666));
            Assert.EndsWith("Service manually stopped." + Environment.NewLine, File.ReadAllText(Paths.Local(@"C:\Mivabex\Logs\IntegrateManagerService.log")));
        }

        [Fact]
        public void TemplateWithPortZeroStartsNoListener()
        {
            new SharedSettingsWorker(TestHelpers.Log, null).GenerateServiceSettings(ManagerSettings, "IntegrateManagerService", 0, false);
            var service = new HostedService();
            service.RunOnStart();
            // Port 666 is probed on purpose: a port of 0 must not fall back to the template's 666.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 666));
            service.RunOnStop();
        }
    }
}
