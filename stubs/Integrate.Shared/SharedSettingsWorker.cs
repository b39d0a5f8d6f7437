// Replaces the maker's shared library Integrate.SharedFunctions on this machine: a small working
// stand-in written from the manager's callers.
using System;
using System.Collections.Generic;
using System.IO;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.Call;
using Newtonsoft.Json;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Writes and reads the services' settings files as indented JSON.
    /// </summary>
    public class SharedSettingsWorker
    {
        private readonly Log _log;
        private readonly IFileManager _fileManager;

        public SharedSettingsWorker(Log log, IFileManager fileManager)
        {
            _log = log;
            _fileManager = fileManager ?? new FileManager(log);
        }

        public void GenerateServiceSettings(string path, string service, int port, bool debug)
        {
            Write(path, new ServiceSettings { Service = service, Port = port, Debug = debug });
        }

        public void GenerateIntegrateServiceSettings(string path, string service, int port, bool debug, List<string> sites, string serverUrl, string clientId)
        {
            Write(path, new IntegrateServiceSettings { Service = service, Port = port, Debug = debug, Sites = sites, ServerUrl = serverUrl, MivabexClientId = clientId });
        }

        public void GeneratePmsServiceSettings(string path, string process, int port, bool debug, List<string> sites, bool dataAnalytics)
        {
            Write(path, new PmsServiceSettings { Service = process, Process = process, Port = port, Debug = debug, Sites = sites, DataAnalyticsEnabled = dataAnalytics });
        }

        public void GenerateCallingServiceSettings(string path, CallingServiceSettings settings)
        {
            Write(path, settings);
        }

        public ServiceSettings GetServiceSettings(string path)
        {
            return Read<ServiceSettings>(path);
        }

        public IntegrateServiceSettings GetIntegrateServiceSettings(string path)
        {
            return Read<IntegrateServiceSettings>(path);
        }

        public PmsServiceSettings GetPmsServiceSettings(string path)
        {
            return Read<PmsServiceSettings>(path);
        }

        public CallingServiceSettings GetCallingServiceSettings(string path)
        {
            return Read<CallingServiceSettings>(path);
        }

        private void Write(string path, ServiceSettings settings)
        {
            var localPath = Paths.Local(path);
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            File.WriteAllText(localPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        /// <summary>
        /// Null when the file is missing or can't be read.
        /// </summary>
        private T Read<T>(string path) where T : ServiceSettings
        {
            if (!_fileManager.DoesFileExist(path))
            {
                _log.DebugLogMessage(nameof(SharedSettingsWorker) + " : Read", $"Settings file missing: {path}");
                return null;
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(Paths.Local(path)));
            }
            catch (Exception e)
            {
                _log.LogError(nameof(SharedSettingsWorker) + " : Read", $"Settings file {path} could not be read: {e.Message}");
                return null;
            }
        }
    }
}
