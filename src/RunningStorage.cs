using Integrate.SharedFunctions;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace IntegrateManagerService {
    /// <summary>
    /// Handles all storage of Running integrations for easier management
    /// </summary>
    public class RunningStorage
    {
        /// <summary>
        /// In-memory store only; nothing here writes to disk. Callers get the live lists, not
        /// copies, and there is no locking.
        /// </summary>
        private readonly Log _log;
        private readonly Storage _storage;
        public RunningStorage (Log log) {
            _log = log;
			_storage = new Storage();
			_storage.Integrations = new List<IntegrationStorage>();
			_storage.Installations = new List<InstallationStorage>();
        }

        /// <summary>
        /// Rejects port 0 and any port already in the list.
        /// </summary>
        public bool AddIntegration(IntegrationStorage newInt) {
            var added = false;
            var portFree = true;

            if (_storage.Integrations != null) {
                foreach (var integration in _storage.Integrations) {
                    if (integration.Port == newInt.Port) {
                        portFree = false;
                    }
                }
            }

            if (portFree && newInt.Port != 0) {
                _storage.Integrations.Add(newInt);
                added = true;
            }
            return added;
        }

        /// <summary>
        /// Removing inside foreach is only valid because of the break right after it.
        /// </summary>
        public bool RemoveIntegration(int port) {
            bool removed = false;
            foreach (var integration in _storage.Integrations) {
                if (integration.Port == port) {
                    _storage.Integrations.Remove(integration);
                    removed = true;
                    break;
                }
            }
            return removed;
        }

        /// <summary>
        /// Replaces every entry with a matching port. Returns false when no entry has that port;
        /// unmatched ports are not added.
        /// </summary>
        public bool UpdateIntegration(IntegrationStorage newInt) {
            bool updated = _storage.Integrations.Any(integration => integration.Port == newInt.Port);
            // Select the matching port number
            _storage.Integrations = _storage.Integrations.Select(integration => integration.Port == newInt.Port ? newInt : integration).ToList();
            return updated;
        }

        public void GetAllIntegrations(out List<IntegrationStorage> allInts) { 
            allInts = _storage.Integrations;
        }
        
        /// <summary>
        /// SaveID takes in a string and returns a bool whether the function has Saved the ID.
        /// </summary>
        public bool SaveID(string id)
        {
            _storage.MivabexClientID = id;
            return true;
        }

        public string GetID()
        {
            // A null ID comes back as an empty string, so callers never get null.
            if (_storage.MivabexClientID == null)
            {
                return "";
            }
            else
            {
                return _storage.MivabexClientID;
            }    
        }

        public void ClearAll()
        {
            _storage.Integrations = new List<IntegrationStorage>();
        }

        /// <summary>
        /// Gets an Integration and returns the Integration or returns an blank Integration.
        /// </summary>
        public IntegrationStorage GetIntegration(string name)
        {
            // Returns a new, empty entry when no name matches, never null. Throws if name is null.
            foreach (var item in _storage.Integrations)
            {
                if (name.Equals(item.ProcessName))
                {
                    return item;
                }
            }
            return new IntegrationStorage();
        }

        /// <summary>
        /// Gets an Installation and returns the Installation or returns an blank Installation.
        /// </summary>
        public InstallationStorage GetInstall(string name)
        {
            foreach (var item in _storage.Installations)
            {
                if (name.Equals(item.ProcessName))
                {
                    return item;
                }
            }
            return new InstallationStorage();
        }

        /// <summary>
        /// Create an out copy of all Installations stored
        /// </summary>
        /// <param name="allInstalls"> The <see cref="List<InstallationStorage>"/> of all currently stored Installations </param>
        public void GetAllInstalls(out List<InstallationStorage> allInstalls) { 
            allInstalls = _storage.Installations;
        }
 
        public int GetInstCount()
        {
            return _storage.Installations.Count;
        }

        public int GetInstalledCount()
        {
            var installCounter = 0;
            foreach (var item in _storage.Installations )
            {
                if (item.Status == true)
                {
                    installCounter++;
                }
            }
            return installCounter;
        }

        [System.Obsolete]
        public void ClearAllInstalls()
        {
            _storage.Installations = new List<InstallationStorage>(); 
        }

        /// <summary>
        /// void SaveUpdateCloudIntegration takes in an install and Saves details to an InstallationStorage.
        /// </summary>
        public void SaveUpdateCloudIntegration(InstallationStorage install)
        {
            // An install already stored under that name gets the new cloud version; any other is
            // added.
            var saved = false;
            foreach (var item in _storage.Installations)
            {
                if (item.ProcessName.Equals(install.ProcessName))
                {
                    item.CloudVersion = install.CloudVersion;
                    saved = true;
                }
            }
            if (!saved)
            {
                _storage.Installations.Add(install);
            }
        }

    }
    /// <summary>
    /// Storage class for the storage of json data
    /// </summary>
    public class IntegrationStorage
    {
        // The name of the integration , e.g PMS
        [JsonProperty("process_name")]
        public string ProcessName { get; set; }
        // The running port of the integration e.g 8790
        [JsonProperty("port")]
        public int Port { get; set; }
        // The running version of the integration
        [JsonProperty("version")]
        public string Version { get; set; }
        // Say whether the integration is running or not
        [JsonProperty("status")]
        public bool Status { get; set; }
        // Lock process
        [JsonProperty("lockStatus")]
        public bool LockStatus { get; set; }

        [JsonProperty("errorStatus")]
        public bool ErrorStatus { get; set; }
    }

    /// <summary>
    /// Tracks install, cloud and backup versions for one process, keyed by ProcessName.
    /// </summary>
    public class InstallationStorage
    {
        // The name of the integration , e.g PMS
        [JsonProperty("process_name")]
        public string ProcessName { get; set; }
        [JsonProperty("installed_version")]
        public string InstalledVersion { get; set; }
        [JsonProperty("cloud_version")]
        public string CloudVersion { get; set; }
        [JsonProperty("backup_version")]
        public string BackupVersion { get; set; }
        [JsonProperty("backup_location")]
        public string BackupLocation { get; set; }
        [JsonProperty("status")]
        public bool Status { get; set; }
        // Lock process
        [JsonProperty("lockStatus")]
        public bool LockStatus { get; set; }
    }

    /// <summary>
    /// Root object with the JSON property names used when storage is serialized.
    /// </summary>
    public class Storage
    {
        [JsonProperty("integrations")]
        public List<IntegrationStorage> Integrations { get; set; }
        [JsonProperty("mivabexClientID")]
        public string MivabexClientID { get; set; }
        [JsonProperty("installations")]
        public List<InstallationStorage> Installations { get; set; }
    }
}
