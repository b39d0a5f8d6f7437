/*
 * Runs the cloud executor against an HttpListener on loopback port 6663 that the test serves
 * itself, then checks which paths were requested and what changed on disk. The constructor writes
 * integrate settings whose server URL is that listener and whose client id is client-1. Serve
 * hands out the queued JSON once at the requests path and answers every other path with a
 * one-entry zip. ExecuteOnce wires controller, update handler, file manager and ServiceActions the
 * way the service does before one Start pass, and Dispose closes the listener, which ends Serve,
 * and deletes what the tests wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using Xunit;

namespace IntegrateManagerService.Tests
{
    /// <summary>
    /// The cloud executor against an HTTP server of the test's own on loopback.
    /// </summary>
    public class CloudExecutorTests : IDisposable
    {
        /// <summary>
        /// Port 6663 is distinct from the 6661 and 6662 of the other socket tests; HttpListener
        /// prefixes must end in a slash, which is trimmed off before the URL goes into the
        /// settings.
        /// </summary>
        private const string Server = "http://127.0.0.1:6663/";
        private const string IntegrateSettings = TestHelpers.SettingsFolder + "IntegrateServiceSettings.json";
        private const string Tool = @"C:\Mivabex\Integrate\Tools\ApplicationManager\";

        /// <summary>
        /// xUnit builds a new instance for each test, so this store, the request list and the queue
        /// start fresh every time.
        /// </summary>
        private readonly RunningStorage _store = new RunningStorage(TestHelpers.Log);
        private readonly HttpListener _server = new HttpListener();
        /// <summary>
        /// Paths in the order they were requested, added on the listener thread and read by the
        /// test after ExecuteOnce returns.
        /// </summary>
        private readonly List<string> _requested = new List<string>();
        /// <summary>
        /// Served once at the requests path, then reset to an empty array so a second poll gets no
        /// repeated work.
        /// </summary>
        private string _queue = "[]";

        public CloudExecutorTests()
        {
            // The rollback test waits for the updater's log, so the updater executable must be in
            // its tool folder first.
            TestHelpers.InstallUpdater();
            // Null sites and client id client-1; the server URL is stored without its trailing
            // slash.
            new SharedSettingsWorker(TestHelpers.Log, null).GenerateIntegrateServiceSettings(IntegrateSettings, "IntegrateService", 8790, false, null, Server.TrimEnd('/'), "client-1");
            _server.Prefixes.Add(Server);
            _server.Start();
            // A background thread, so a GetContext still blocking cannot keep the test process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing makes the pending GetContext throw, which returns Serve.
            _server.Close();
            TestHelpers.Delete(IntegrateSettings, Tool, @"C:\Mivabex\Backups\ApplicationManager\", @"C:\Mivabex\Updates\", @"C:\Mivabex\Logs\ManagerUpdater.log", @"C:\Mivabex\Integrate\Tools\ManagerUpdater\");
        }

        /// <summary>
        /// Answers the queued requests once, and an archive holding a new ApplicationManager.exe.
        /// </summary>
        private void Serve()
        {
            // IsListening turns false once Dispose closes the listener.
            while (_server.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _server.GetContext();
                }
                catch (Exception)
                {
                    // Any failure here, the close in Dispose included, ends the serving thread.
                    return;
                }
                _requested.Add(context.Request.Url.AbsolutePath);
                byte[] body;
                // Only this exact path returns the queue; the download at /ApplicationManager.zip
                // in the trigger-update test falls to the else branch.
                if (context.Request.Url.AbsolutePath == "/clients/client-1/requests")
                {
                    body = Encoding.UTF8.GetBytes(_queue);
                    _queue = "[]";
                }
                else
                {
                    var archive = new MemoryStream();
                    // leaveOpen true keeps the MemoryStream usable, and disposing the archive
                    // writes the zip's directory, so ToArray has to follow the using block.
                    using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
                    using (var writer = new StreamWriter(zip.CreateEntry("ApplicationManager.exe").Open()))
                    {
                        // The content the trigger-update test expects in the installed
                        // ApplicationManager.exe.
                        writer.Write("#!/bin/sh\nexit 0\n");
                    }
                    body = archive.ToArray();
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// One pass of the executor: with the monitor notified, Start runs a pass and returns.
        /// </summary>
        private void ExecuteOnce(string queue)
        {
            // Set before the pass so its first poll receives this queue.
            _queue = queue;
            var log = TestHelpers.Log;
            var fileManager = new FileManager(log);
            var controller = new MivabexServiceController(log, new CancellationTokenSource());
            var actions = new ServiceActions(_store, log, controller, new UpdateHandler(controller, log), fileManager);
            IntegrateServiceMonitor.Instance.NotifyAllThreads();
            new CloudExecutor(_store, log, new NetworkManager(log), fileManager, actions, new CancellationTokenSource()).Start();
        }

        [Fact]
        public void TriggerUpdateInstallsTheToolAndKeepsTheOldOneAsBackup()
        {
            // An existing tool holding old, so the install has something to back up.
            Directory.CreateDirectory(Paths.Local(Tool));
            File.WriteAllText(Paths.Local(Tool + "ApplicationManager.exe"), "old");
            // Without a stored id no request is sent, as the last test shows.
            _store.SaveID("client-1");
            ExecuteOnce($"[{{\"key\":\"Services\",\"requestType\":\"TriggerUpdate\",\"requestBody\":{{\"serviceName\":\"ApplicationManager\",\"url\":\"{Server}ApplicationManager.zip\"}}}}]");
            // Exactly two requests, in order: the queue poll, then the download from the url in
            // the request body.
            Assert.Equal(new[] { "/clients/client-1/requests", "/ApplicationManager.zip" }, _requested);
            Assert.Equal("#!/bin/sh\nexit 0\n", File.ReadAllText(Paths.Local(Tool + "ApplicationManager.exe")));
            // The backup keeps the file from before the update.
            Assert.Equal("old", File.ReadAllText(Paths.Local(@"C:\Mivabex\Backups\ApplicationManager\ApplicationManager.exe")));
        }

        [Fact]
        public void RollbackRunsTheUpdater()
        {
            _store.SaveID("client-1");
            ExecuteOnce("[{\"key\":\"Services\",\"requestType\":\"Rollback\"}]");
            // The updater runs as its own process, so the test polls its log for the -rollback
            // argument for up to ten seconds.
            Assert.True(TestHelpers.WaitUntil(() => TestHelpers.ReadUpdaterLog().Contains(" -rollback")));
        }

        /// <summary>
        /// Records the restore task so the test can see whether RollbackToBackups waited for it.
        /// </summary>
        private class SlowRestore : IUpdateHandler
        {
            public Task Restore = Task.CompletedTask;
            public void InstallTool(string app) { }
            /// <summary>
            /// Each call replaces Restore with a new 500 ms delay, long enough that a call which
            /// did not wait leaves it unfinished.
            /// </summary>
            public Task RestoreBackup(string root, string app, string destination) => Restore = Task.Delay(500);
        }

        [Fact]
        public void RollbackStartsTheUpdaterOnlyOnceTheRestoreIsDone()
        {
            // Gives the rollback an ApplicationManager backup folder to find.
            Directory.CreateDirectory(Paths.Local(@"C:\Mivabex\Backups\ApplicationManager\"));
            var restore = new SlowRestore();
            new ServiceActions(_store, TestHelpers.Log, null, restore, new FileManager(TestHelpers.Log)).RollbackToBackups();
            // IsCompleted right after the call holds only if RollbackToBackups waited out the 500
            // ms restore.
            Assert.True(restore.Restore.IsCompleted);
        }

        [Fact]
        public void WithoutAClientIdNoRequestIsSent()
        {
            // No SaveID here, so no client id is stored; the queue is never fetched and the
            // listener records nothing.
            ExecuteOnce("[{\"key\":\"Services\",\"requestType\":\"Rollback\"}]");
            Assert.Empty(_requested);
        }
    }
}
