// Replaces the maker's shared library Integrate.SharedSchemas on this machine: a small working
// stand-in written from the manager's callers.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Integrate.SharedSchemas
{
    /// <summary>
    /// Settings every service file holds.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ServiceSettings
    {
        public string Service { get; set; }
        public int Port { get; set; }
        public bool Debug { get; set; }
    }

    public class IntegrateServiceSettings : ServiceSettings
    {
        public List<string> Sites { get; set; }
        public string ServerUrl { get; set; }
        public string MivabexClientId { get; set; }
    }

    public class PmsServiceSettings : ServiceSettings
    {
        public string Process { get; set; }
        public List<string> Sites { get; set; }
        public bool? DataAnalyticsEnabled { get; set; }
    }

    /// <summary>
    /// Name, port and debug flag that a running integrate app shares with the others.
    /// </summary>
    public class BaseGlobalSettings
    {
        private int _port;
        private bool _debug;

        public string IntegrationName { get; set; }

        public void SetPort(int port)
        {
            _port = port;
        }

        public int GetPort()
        {
            return _port;
        }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }
    }
}

namespace Integrate.SharedSchemas.Call
{
    public class CallingServiceSettings : ServiceSettings
    {
    }
}

namespace Integrate.SharedSchemas.ServiceManagement
{
    /// <summary>
    /// Service names; each is also the process name and the settings file's name.
    /// </summary>
    public static class MivabexServices
    {
        public const string Manager = "IntegrateManagerService";
        public const string Integrate = "IntegrateService";
        public const string EmisWeb = "IntegrateEmisWebService";
        public const string SystmOne = "IntegrateSystmOneService";
        public const string VisionAeros = "IntegrateVisionAerosService";
        public const string Calling = "IntegrateCallingService";
        public const string Pms = "IntegratePmsService";
        public const string ManagerUpdater = "ManagerUpdater";
        public const string ApplicationManager = "ApplicationManager";
    }

    public static class MivabexServiceTcpPorts
    {
        public const int Manager = 666;
        public const int Integrate = 8790;
    }

    public static class ManagementRequestTypes
    {
        public const string Services = "Services";
        public const string Settings = "Settings";

        public static bool IsValid(string key)
        {
            return key == Services || key == Settings;
        }
    }

    public static class ServiceManagementRequestType
    {
        public const string GetServices = "GetServices";
        public const string ServiceControl = "ServiceControl";
        public const string TriggerUpdate = "TriggerUpdate";
        public const string InstallIntegration = "InstallIntegration";
        public const string LocalInstall = "LocalInstall";
        public const string Rollback = "Rollback";
    }

    public static class ServiceManagementActions
    {
        public const string Start = "Start";
        public const string Stop = "Stop";
        public const string Restart = "Restart";
    }

    public static class SettingsManagementRequestType
    {
        public const string GetServiceSettings = "GetServiceSettings";
    }

    /// <summary>
    /// One message of the socket API; Key selects the request type.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ManagementRequest
    {
        public string Key { get; set; }
        public string RequestType { get; set; }
        public string Service { get; set; }
    }

    public class ServiceManagementRequest : ManagementRequest
    {
        public ServiceManagementRequestBody RequestBody { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ServiceManagementRequestBody
    {
        public string Action { get; set; }
        public string ServiceName { get; set; }
        public int DelayActionInSeconds { get; set; }
        public bool Local { get; set; }
        public string Url { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class LIResponse
    {
        public string RequestType { get; set; }
        public List<LIServiceObject> Response { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class LIServiceObject
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public string Version { get; set; }
        public bool State { get; set; }
        public bool Problem { get; set; }
        public bool Action { get; set; }
        public string Status { get; set; }
    }
}
