/*
 * Scans the settings files of a fixed list of integrations every 10 seconds and records two things
 * in RunningStorage: the client id from the Integrate settings, and a name-and-port entry for each
 * integration whose file gives a positive port. Start runs the loop on the calling thread until
 * cancellation or a true result from the monitor's Wait. Missing files are skipped silently and
 * unreadable ones are logged. Every pass reads all files again, so a file that appears later is
 * picked up on a following pass. CloudExecutor reads the client id saved here.
 */
using System.Threading;

using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;

namespace IntegrateManagerService
{
    /// <summary>
    /// Registers the integrations whose settings files hold a port, and the client id from the
    /// Integrate settings, every 10 seconds until the service stops.
    /// </summary>
    public class SettingsParser
    {
        /// <summary>
        /// Scanned in this order on each pass; Pms, Manager and the tool names are not listed, so
        /// their settings files are never read here.
        /// </summary>
        private static readonly string[] _integrations =
        {
            MivabexServices.Integrate, MivabexServices.EmisWeb, MivabexServices.SystmOne, MivabexServices.VisionAeros, MivabexServices.Calling
        };

        private readonly RunningStorage _store;
        private readonly Log _log;
        private readonly IFileManager _fileManager;
        private readonly SharedSettingsWorker _settingsWorker;
        private readonly CancellationTokenSource _cancellationTokenSource;

        public SettingsParser(RunningStorage store, Log log, IFileManager fileManager, CancellationTokenSource cancellationTokenSource)
        {
            _store = store;
            _log = log;
            _fileManager = fileManager;
            _settingsWorker = new SharedSettingsWorker(log, fileManager);
            _cancellationTokenSource = cancellationTokenSource;
        }

        public void Start()
        {
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                // An exception thrown while reading a file is not caught here and ends Start.
                ParseSettings();
                // Up to 10000 ms between passes; a true result ends the loop at once.
                if (IntegrateServiceMonitor.Instance.Wait(10000))
                {
                    break;
                }
            }
            _log.DebugLogMessage(nameof(SettingsParser) + " : Start", "Settings parser stopped");
        }

        /// <summary>
        /// AddIntegration refuses a port already stored, so passes repeat safely.
        /// </summary>
        private void ParseSettings()
        {
            foreach (var name in _integrations)
            {
                // For a name N the file is C:\Mivabex\Integrate\Settings\NSettings.json, the
                // folder CloudExecutor also reads the Integrate settings from.
                var path = $@"C:\Mivabex\Integrate\Settings\{name}Settings.json";
                if (!_fileManager.DoesFileExist(path))
                {
                    continue;
                }
                // Only the Integrate file is read as IntegrateServiceSettings; the others are read
                // through the base settings reader, which is all the port check below needs.
                var settings = name == MivabexServices.Integrate ? _settingsWorker.GetIntegrateServiceSettings(path) : _settingsWorker.GetServiceSettings(path);
                // The id is saved before the null and port checks, so it is stored even when the
                // Integrate file has no port; an empty id is not saved.
                if (settings is IntegrateServiceSettings integrateSettings && !string.IsNullOrEmpty(integrateSettings.MivabexClientId))
                {
                    _store.SaveID(integrateSettings.MivabexClientId);
                }
                if (settings == null)
                {
                    _log.LogError(nameof(SettingsParser) + " : ParseSettings", $"Skipping unreadable settings file {path}");
                }
                else if (settings.Port > 0 && _store.AddIntegration(new IntegrationStorage { ProcessName = name, Port = settings.Port }))
                {
                    // Logged only when AddIntegration returns true, so a repeat pass for an
                    // integration already registered writes nothing; a port of zero or below is
                    // never offered to it.
                    _log.LogMessage(nameof(SettingsParser) + " : ParseSettings", $"Registered {name} on port {settings.Port}");
                }
            }
        }
    }
}
