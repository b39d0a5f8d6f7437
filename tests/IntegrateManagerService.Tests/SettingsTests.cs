/*
 * Exercises the Settings messages of a SocketListener on loopback port 6661 and the SettingsParser
 * that reads the same files into the store. Update sends UpdateServiceSettings with a JSON
 * fragment and Get sends GetServiceSettings; the tests expect compact JSON back, or {} for an
 * unknown service or a missing file. ParseOnce runs one parser pass on the test's store.
 * ServiceActions gets null for its controller and update handler, as no service is started here,
 * and the four settings files are deleted before and after each test.
 */
using System;
using System.Net;
using System.Threading;
using Integrate.SharedFunctions;
using Xunit;

namespace IntegrateManagerService.Tests
{
    /// <summary>
    /// Settings get and update over the socket API, and the settings parser that registers the
    /// integrations from those files.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private const int Port = 6661;
        /// <summary>
        /// Files for the manager, the integrate service, one PMS process and the calling service;
        /// the parser test writes entries 1 to 3 itself.
        /// </summary>
        private static readonly string[] _files =
        {
            TestHelpers.SettingsFolder + "IntegrateManagerServiceSettings.json", TestHelpers.SettingsFolder + "IntegrateServiceSettings.json",
            TestHelpers.SettingsFolder + "IntegrateEmisWebServiceSettings.json", TestHelpers.SettingsFolder + "IntegrateCallingServiceSettings.json"
        };

        /// <summary>
        /// The same store the listener and ParseOnce use, so the parser test can read what a pass
        /// registered.
        /// </summary>
        private readonly RunningStorage _store = new RunningStorage(TestHelpers.Log);
        private readonly SocketListener _listener;

        public SettingsTests()
        {
            TestHelpers.Delete(_files);
            var fileManager = new FileManager(TestHelpers.Log);
            var actions = new ServiceActions(_store, TestHelpers.Log, null, null, fileManager);
            _listener = new SocketListener(_store, TestHelpers.Log, new IPEndPoint(IPAddress.Loopback, Port), new SharedSettingsWorker(TestHelpers.Log, null), actions);
            new Thread(_listener.Start) { IsBackground = true }.Start();
            // Blocks until the listener accepts and replies, as in ServiceControlTests.
            Assert.True(TestHelpers.WaitUntil(() => TestHelpers.Send(Port, "{\"key\":\"Services\",\"requestType\":\"GetServices\"}") != null));
        }

        public void Dispose()
        {
            _listener.Stop();
            TestHelpers.Delete(_files);
        }

        private static string Update(string service, string settings)
        {
            // The settings value goes in as raw JSON, not as a quoted string.
            return TestHelpers.Send(Port, $"{{\"key\":\"Settings\",\"requestType\":\"UpdateServiceSettings\",\"service\":\"{service}\",\"settings\":{settings}}}");
        }

        private static string Get(string service)
        {
            return TestHelpers.Send(Port, $"{{\"key\":\"Settings\",\"requestType\":\"GetServiceSettings\",\"service\":\"{service}\"}}");
        }

        /// <summary>
        /// One pass of the parser: with the monitor notified, Start runs a pass and returns.
        /// </summary>
        private void ParseOnce()
        {
            IntegrateServiceMonitor.Instance.NotifyAllThreads();
            new SettingsParser(_store, TestHelpers.Log, new FileManager(TestHelpers.Log), new CancellationTokenSource()).Start();
        }

        [Fact]
        public void UpdateThenGetShowsTheNewValuesForEachService()
        {
            // No file exists yet the reply has port 666: fields that are not sent come from the
            // manager's defaults.
            Assert.Equal("{\"service\":\"IntegrateManagerService\",\"port\":666,\"debug\":true}", Update("IntegrateManagerService", "{\"debug\":true}"));
            Assert.Equal("{\"service\":\"IntegrateManagerService\",\"port\":666,\"debug\":true}", Get("IntegrateManagerService"));

            // Port 8790 was not sent either; the integrate fields come before service, port and
            // debug in the reply.
            Assert.Equal("{\"sites\":[\"A81001\"],\"serverUrl\":\"http://127.0.0.1:8081\",\"mivabexClientId\":\"client-1\",\"service\":\"IntegrateService\",\"port\":8790,\"debug\":true}", Update("IntegrateService", "{\"debug\":true,\"sites\":[\"A81001\"],\"serverUrl\":\"http://127.0.0.1:8081\",\"mivabexClientId\":\"client-1\"}"));
            Assert.Equal("{\"sites\":[\"A81001\"],\"serverUrl\":\"http://127.0.0.1:8081\",\"mivabexClientId\":\"client-1\",\"service\":\"IntegrateService\",\"port\":8790,\"debug\":true}", Get("IntegrateService"));

            // The PMS file is chosen by the process field, and a missing dataAnalyticsEnabled
            // reads back as false.
            Assert.Contains("\"process\":\"IntegrateEmisWebService\",\"sites\":[\"A81001\"],\"dataAnalyticsEnabled\":false", Update("IntegratePmsService", "{\"process\":\"IntegrateEmisWebService\",\"port\":8791,\"sites\":[\"A81001\"]}"));
            // The same process sent again replaces the flag with true.
            Assert.Contains("\"process\":\"IntegrateEmisWebService\",\"sites\":[\"A81001\"],\"dataAnalyticsEnabled\":true", Update("IntegratePmsService", "{\"process\":\"IntegrateEmisWebService\",\"port\":8791,\"sites\":[\"A81001\"],\"dataAnalyticsEnabled\":true}"));
            ParseOnce();
            // The flag must still read true after a parser pass.
            Assert.Contains("\"process\":\"IntegrateEmisWebService\",\"sites\":[\"A81001\"],\"dataAnalyticsEnabled\":true", Get("IntegratePmsService"));

            // Debug left out reads back as false.
            Assert.Equal("{\"service\":\"IntegrateCallingService\",\"port\":8795,\"debug\":false}", Update("IntegrateCallingService", "{\"service\":\"IntegrateCallingService\",\"port\":8795}"));
            Assert.Equal("{\"service\":\"IntegrateCallingService\",\"port\":8795,\"debug\":false}", Get("IntegrateCallingService"));
        }

        [Fact]
        public void UnknownServiceAndMissingFileAnswerEmpty()
        {
            // An unknown service name, or a PMS process the manager does not know, answers {}.
            Assert.Equal("{}", Update("IntegrateUnknownService", "{\"port\":1}"));
            Assert.Equal("{}", Update("IntegratePmsService", "{\"process\":\"IntegrateUnknownService\",\"port\":1,\"dataAnalyticsEnabled\":true}"));
            Assert.Equal("{}", Get("IntegrateUnknownService"));
            // No calling or PMS settings file exists in this test, so both answer {}.
            Assert.Equal("{}", Get("IntegrateCallingService"));
            Assert.Equal("{}", Get("IntegratePmsService"));
        }

        [Fact]
        public void ParserRegistersEachIntegrationWithAPortOnceAndTheClientId()
        {
            var worker = new SharedSettingsWorker(TestHelpers.Log, null);
            worker.GenerateIntegrateServiceSettings(_files[1], "IntegrateService", 8790, false, null, "http://127.0.0.1:8081", "client-1");
            worker.GeneratePmsServiceSettings(_files[2], "IntegrateEmisWebService", 8791, false, null, false);
            // Port 0, so this file must not register an integration.
            worker.GenerateServiceSettings(_files[3], "IntegrateCallingService", 0, false);
            ParseOnce();
            // A second pass must not add the two integrations again.
            ParseOnce();
            _store.GetAllIntegrations(out var all);
            // Only the two files with nonzero ports register, in this order; the calling service
            // with port 0 is absent.
            Assert.Equal(new[] { "IntegrateService:8790", "IntegrateEmisWebService:8791" }, all.ConvertAll(i => $"{i.ProcessName}:{i.Port}"));
            // The client id is taken from the integrate settings file.
            Assert.Equal("client-1", _store.GetID());
        }
    }
}
