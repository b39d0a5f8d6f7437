/*
 * Runs the manager as a Windows service. The constructor builds the log, the running store, the
 * file manager and one service-actions object. OnStart stops running services, reads the manager's
 * settings file, then starts four background threads: the settings parser, the socket listener,
 * the cloud executor and the UDP announcer. All of them share one cancellation source. Terminate
 * cancels it when the service is stopped or the machine shuts down, then joins each thread in
 * turn. If the settings file lacks a valid port, OnStart returns before any thread starts.
 */
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace IntegrateManagerService
{
    public class IntegrateManagerService : ServiceBase
    {
        private readonly RunningStorage _store;
        private readonly Log _log;
        private readonly IFileManager _fileManager;
        private readonly IServiceActions _serviceActions;
        private IServiceRestartWorker _serviceRestartWorker;
        /// <summary>
        /// The controller, settings parser, socket listener, cloud executor and announcer all
        /// receive this source, so cancelling it in Terminate is their common stop signal. It is
        /// also disposed there, so it cannot be reused after a stop.
        /// </summary>
        private readonly CancellationTokenSource _globalCancellationTokenSource = new CancellationTokenSource();
        private Thread _settingsParserThread;
        private Thread _socketServerThread;
        private Thread _cloudExecutorThread;
        private Thread _udpAnnouncerThread;
        /// <summary>
        /// Unlike the other workers, this is kept as a field because Terminate calls its Stop. It
        /// is assigned before the settings check, so it exists even when OnStart returns early.
        /// </summary>
        private SocketListener _socketServer;
        private IContainer components;

        public IntegrateManagerService()
        {
            InitializeComponent();
			// The assembly's file version is read once here and handed to the log.
			var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
			_log = new Log(MivabexServices.Manager, version);
			_store = new RunningStorage(_log);
            _fileManager = new FileManager(_log);
            var controller = new MivabexServiceController(_log, _globalCancellationTokenSource);
            // The same controller instance is given to both ServiceActions and UpdateHandler.
            _serviceActions = new ServiceActions(_store, _log, controller, new UpdateHandler(controller, _log), _fileManager);
        }

        /// <summary>
        /// Handles the starting procedure of the _integrate service instance. Function
        /// used internally by Microsoft native API.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
			IntegrateServiceMonitor.Instance.Initialize();
			_log.LogMessage(nameof(IntegrateManagerService) + " : OnStart", $"Service starting: {MivabexServices.Manager}");
            _log.DebugLogMessage(nameof(IntegrateManagerService) + " : OnStart", $"TLS version: { ServicePointManager.SecurityProtocol }");
            const int port = MivabexServiceTcpPorts.Manager;
            var ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
			
            // Stopping all services
            _log.LogMessage(nameof(IntegrateManagerService) + " : OnStart", "Stopping running services");
            // OnStart does not wait for the returned task, so the setup below can proceed while
            // services are still stopping.
            _serviceActions.StopAllServices();

            // Settings file.
            var settingsWorker = new SharedSettingsWorker(_log, null);
            var networkManager = new NetworkManager(_log);
            var settingsParser = new SettingsParser(_store, _log, _fileManager,  _globalCancellationTokenSource);
            _socketServer = new SocketListener(_store, _log, ep, settingsWorker, _serviceActions, _globalCancellationTokenSource);
            var cloudExecutor = new CloudExecutor(_store, _log, networkManager, _fileManager, _serviceActions, _globalCancellationTokenSource);
            
            // A missing file is replaced with a generated template that carries the manager port
            // and has debug off. The next step then reads it back like an existing file.
            if (!_fileManager.DoesFileExist(@"C:\Mivabex\Integrate\Settings\IntegrateManagerServiceSettings.json"))
            {
                settingsWorker.GenerateServiceSettings(@"C:\Mivabex\Integrate\Settings\IntegrateManagerServiceSettings.json", MivabexServices.Manager, port, false);
                _log.LogError(nameof(IntegrateManagerService) + " : OnStart", @"Settings file missing. A blank template has been created at C:\Mivabex\Integrate\Settings\IntegrateManagerServiceSettings.json");
            }
            var serviceSettings = settingsWorker.GetServiceSettings(@"C:\Mivabex\Integrate\Settings\IntegrateManagerServiceSettings.json");
            // A null result or a port below 1 ends startup here. No worker thread runs and the
            // restart worker stays null, which Terminate copes with through its null-conditional
            // Dispose and the null check in StopProcessThread.
            if (serviceSettings == null || serviceSettings.Port < 1)
            {
                _log.LogError(nameof(IntegrateManagerService) + " : OnStart", $@"Settings file at C:\Mivabex\Integrate\Settings\IntegrateManagerServiceSettings.json is missing required settings please update");
                return;
            }
            var settings = new BaseGlobalSettings
            {
                IntegrationName = "Integration-Manager",
            };
            settings.SetPort(serviceSettings.Port);
            settings.SetDebug(serviceSettings.Debug);
            // The file's debug flag switches both the settings object and the shared log.
            _log.SetDebug(serviceSettings.Debug);

            // Used by integrate apps to find each other
            var announcer = new ServiceUdpAnnouncer(31330, settings.IntegrationName, _log, settings, _globalCancellationTokenSource);

            _serviceRestartWorker = new ServiceRestartWorker(_store, _log, _serviceActions, 5);

            // Each worker's Start or Announce runs on its own thread. OnStart returns without
            // waiting for them, so the service is reported as started while they keep running.
            StartProcessThread(ref _settingsParserThread, settingsParser.Start, nameof(SettingsParser));
            StartProcessThread(ref _socketServerThread, _socketServer.Start, nameof(SocketListener));
            StartProcessThread(ref _cloudExecutorThread, cloudExecutor.Start, nameof(CloudExecutor));
            StartProcessThread(ref _udpAnnouncerThread, announcer.Announce, nameof(ServiceUdpAnnouncer));
        }

        /// <summary>
        /// Handles the stop event by the Microsoft Windows service base. This function is
        /// used by the Services application, native in all Windows applications of modern versions.
        /// </summary>
        /// <remarks>
        /// This handles user actions only. For program initated process termination,
        /// an equivalent handler must be explicitly called
        /// </remarks>
        protected override void OnStop()
        {
            Terminate("Service manually stopped.");
        }

        /// <summary>
        /// Handles the Shutdown event of the Microsoft Windows service base. This function is
        /// to be handled by development teams adapting this framework for integrations.
        /// </summary>
        protected override void OnShutdown()
        {
            Terminate("Service stopping due to computer shutdown.");
        }

        private void StartProcessThread(ref Thread thread, ThreadStart start,string processName = "process")
        {
            _log.DebugLogMessage(nameof(IntegrateManagerService) + " : StartProcessThread", $"Starting new thread for {processName}");
            // A new Thread is a foreground thread by default, so an unfinished worker keeps the
            // process alive.
            thread = new Thread(start);
            thread.Start();
        }

        private void StopProcessThread(ref Thread thread, string processName = "process")
        {
            _log.DebugLogMessage(nameof(IntegrateManagerService) + " : StopProcessThread", $"Stopping thread for {processName}");
            // Null means OnStart returned before this thread was created.
            if (thread == null) return;
            // Join blocks until the worker's method returns, so each worker must respond to the
            // cancellation set in Terminate for this call to finish.
            thread.Join();
            thread.Abort();
        }

        private void Terminate(string message = "Service exiting.")
        {
            _socketServer.Stop();
            IntegrateServiceMonitor.Instance.NotifyAllThreads();
            _serviceRestartWorker?.Dispose();
            // Cancellation is signalled before any Join below; the joins depend on the workers
            // returning once this token is cancelled.
            _globalCancellationTokenSource.Cancel();
            _globalCancellationTokenSource.Dispose();
            // Threads are joined one at a time in start order, so the total stop time is the sum
            // of each worker's remaining shutdown time.
            StopProcessThread(ref _settingsParserThread, nameof(SettingsParser));
			StopProcessThread(ref _socketServerThread, "ServiceSocketAPI");
            StopProcessThread(ref _cloudExecutorThread, nameof(CloudExecutor));
            StopProcessThread(ref _udpAnnouncerThread, "UdpAnnouncer");
			// Logged only after every join has returned.
			_log.LogMessage(nameof(IntegrateManagerService) + " : Terminate", message);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This ServiceName matches the name ProjectInstaller registers, IntegrateManagerService.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "IntegrateManagerService";
        }
    }
}
