/*
 * Turns service-management and settings requests into JSON reply strings. Service requests look up
 * the stored integration and apply start, stop or restart through IServiceActions. Each also sets
 * the integration's lock, which decides whether ServiceActions.CheckAllStatus will auto-start it,
 * then saves the integration and reports its stored status in an LIResponse. Settings reads pick a
 * fixed JSON file per service and return what SharedSettingsWorker loads from it. Settings updates
 * regenerate that file and then read it back, so the reply shows what was saved. Most failure
 * paths reply with the empty object "{}".
 */
using Integrate.SharedFunctions;
using Integrate.SharedFunctions.Exceptions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.Call;
using Integrate.SharedSchemas.ServiceManagement;
using IntegrateManagerService.Models;

using Newtonsoft.Json;

using System;
using System.Linq;
using System.Collections.Generic;

namespace IntegrateManagerService
{
    internal class ServiceRequestHandler
    {
        private readonly Log _log;
        private readonly RunningStorage _store;
        private readonly SharedSettingsWorker _worker;
        private readonly IServiceActions _serviceActions;

        internal ServiceRequestHandler(RunningStorage store, Log log, SharedSettingsWorker worker, IServiceActions serviceActions)
        {
            _store = store;
            _log = log;
            _worker = worker;
            _serviceActions = serviceActions;
        }

        internal string HandleServiceRequest(ServiceManagementRequest request)
        {
            var response = new LIResponse();
            var jsonResponse = "{}";
            // For ServiceControl requests the reply's type is the action from the body rather than
            // ServiceControl itself; other request types are echoed as they are.
            response.RequestType = (request.RequestType == ServiceManagementRequestType.ServiceControl ? request.RequestBody.Action : request.RequestType);
            response.Response = new System.Collections.Generic.List<LIServiceObject>();

            _log.LogMessage("ServiceRequestHandler", "Request is: " + request.RequestType);

            // A GetServices request that names no service lists every stored integration. It
            // returns before the try block, so an exception here reaches the caller instead of
            // becoming "{}". Problem is always false, and State and Status both come from the
            // stored Status flag: true gives State true and Status "Online".
            if (request.RequestType == ServiceManagementRequestType.GetServices && string.IsNullOrEmpty(request.Service))
            {
                _store.GetAllIntegrations(out var Integrations);
                response.Response.AddRange(Integrations
                    .Select(integration => new LIServiceObject
                    {
                        Name = integration.ProcessName,
                        Port = integration.Port,
                        Version = integration.Version,
                        State = integration.Status,
                        Problem = false,
                        Status = integration.Status ? "Online" : "Offline"
                    }));

                return JsonConvert.SerializeObject(response);
            }

            try
            {
                // The body's ServiceName is used first, and request.Service is used when the body
                // or its ServiceName is null. An exception from the lookup lands in the outer
                // catch, and the reply is "{}".
                var integration = _store.GetIntegration(request.RequestBody?.ServiceName ?? request.Service);

                // Unlocking lets later status checks auto-start the service if it stops. The start
                // is not awaited, so the reply is built right away from the stored status, which
                // reflects the last status check rather than this start. The finally block saves
                // the lock and adds the reply entry even when the catch runs.
                if (request.RequestType == ServiceManagementRequestType.ServiceControl && request.RequestBody.Action == ServiceManagementActions.Start)
                {
                    integration.LockStatus = false;
                    try
                    {
                        _serviceActions.StartService(request.RequestBody.ServiceName);
                    }
                    catch (MivabexServiceException e)
                    {
                        _log.LogError($"HandleServiceRequest", $"Failed to start service. Exception: {e}");
                    }
                    finally
                    {
                        _store.UpdateIntegration(integration);
                        response.Response.Add(new LIServiceObject
                        {
                            Name = integration.ProcessName,
                            Port = integration.Port,
                            Version = integration.Version,
                            State = integration.Status,
                            Problem = false,
                            Action = true,
                            Status = integration.Status ? "Online" : "Offline"
                        });
                    }
                }
                else if (request.RequestType == ServiceManagementRequestType.ServiceControl && request.RequestBody.Action == ServiceManagementActions.Stop)
                {
                    // Locking keeps CheckAllStatus from auto-starting the service while it is
                    // stopped on request. DelayActionInSeconds goes to StopService, which pauses
                    // auto-restart for every service when the delay is positive.
                    integration.LockStatus = true;
                    try
                    {
                        _log.DebugLogMessage("IntegrateManagerServiceHandleServiceRequest", $"Stopping service: {request.RequestBody.ServiceName}.  Disabling auto service restart for 60 seconds.");
                        _serviceActions.StopService(request.RequestBody.ServiceName, request.RequestBody.DelayActionInSeconds);
                    }
                    catch (MivabexServiceException e)
                    {
                        _log.LogError($"HandleServiceRequest", $"Failed to stop service. Exception: {e}");
                    }
                    finally
                    {
                        _store.UpdateIntegration(integration);
                        response.Response.Add(new LIServiceObject
                        {
                            Name = integration.ProcessName,
                            Port = integration.Port,
                            Version = integration.Version,
                            State = integration.Status,
                            Problem = false,
                            Action = true,
                            Status = integration.Status ? "Online" : "Offline"
                        });
                    }
                }
                else if (request.RequestType == ServiceManagementRequestType.ServiceControl && request.RequestBody.Action == ServiceManagementActions.Restart)
                {
                    // Restart also locks the integration. The lock is cleared by the first status
                    // check that finds the process running again, after which auto-start applies
                    // as usual.
                    integration.LockStatus = true;
                    try
                    {
                        _log.DebugLogMessage("IntegrateManagerServiceHandleServiceRequest", $"Stopping service: {request.RequestBody.ServiceName}.  Disabling auto service restart for 60 seconds.");
                        _serviceActions.RestartService(request.RequestBody.ServiceName, request.RequestBody.DelayActionInSeconds);
                    }
                    catch (MivabexServiceException e)
                    {
                        _log.LogError($"HandleServiceRequest", $"Failed to stop service. Exception: {e}");
                    }
                    finally
                    {
                        _store.UpdateIntegration(integration);
                        response.Response.Add(new LIServiceObject
                        {
                            Name = integration.ProcessName,
                            Port = integration.Port,
                            Version = integration.Version,
                            State = integration.Status,
                            Problem = false,
                            Action = true,
                            Status = integration.Status ? "Online" : "Offline"
                        });
                    }
                }
                else if (request.RequestType == ServiceManagementRequestType.TriggerUpdate)
                {
                    // TriggerUpdate only reports the current stored status with Action false; this
                    // handler does no update work.
                    response.Response.Add(new LIServiceObject
                    {
                        Name = integration.ProcessName,
                        Port = integration.Port,
                        Version = integration.Version,
                        State = integration.Status,
                        Problem = false,
                        Action = false,
                        Status = integration.Status ? "Online" : "Offline"
                    });
                }
                else if (request.RequestType == ServiceManagementRequestType.InstallIntegration || request.RequestType == ServiceManagementRequestType.GetServices)
                {
                    // A GetServices request that names a service, or an InstallIntegration
                    // request, reports just that one integration.
                    response.Response.Add(new LIServiceObject
                    {
                        Name = integration.ProcessName,
                        Port = integration.Port,
                        Version = integration.Version,
                        State = integration.Status,
                        Problem = false,
                        Action = false,
                        Status = integration.Status ? "Online" : "Offline"
                    });
                }
                else if (request.RequestType == ServiceManagementRequestType.LocalInstall)
                {
                    // Action tells the caller whether launching the updater threw: true when
                    // InstallServices returned, false when it threw. The exception is not logged,
                    // and the finally block adds whichever entry was built.
                    LIServiceObject resp = null;
                    try
                    {
                        if (request.RequestBody.Local)
                        {
                            _serviceActions.InstallServices();
                        }
                        else
                        {
                            _serviceActions.InstallServices();
                        }

                        resp = new LIServiceObject
                        {
                            Name = integration.ProcessName,
                            Port = integration.Port,
                            Version = integration.Version,
                            State = integration.Status,
                            Problem = false,
                            Action = true,
                            Status = integration.Status ? "Online" : "Offline"
                        };
                    }
                    catch (Exception)
                    {
                        resp = new LIServiceObject
                        {
                            Name = integration.ProcessName,
                            Port = integration.Port,
                            Version = integration.Version,
                            State = integration.Status,
                            Problem = false,
                            Action = false,
                            Status = integration.Status ? "Online" : "Offline"
                        };
                    }
                    finally
                    {
                        response.Response.Add(resp);
                    }
                }

                // Reached for every request type, including ones that matched no branch, which
                // serialize with an empty Response list. Only an exception skips this line, which
                // leaves the reply as "{}".
                jsonResponse = JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                _log.LogError("ServiceRequestHandler : HandleServiceRequest", $"Unexpected error occurred: {ex}");
            }

            _log.DebugLogMessage("ServiceRequestHandler : HandleServiceRequest", $"Response to: {request.RequestType} is: {jsonResponse}");
            return jsonResponse;
        }

        /// <summary>
        /// Only GetServiceSettings is answered. Every other request type, and any service without a
        /// settings file here, gets "{}".
        /// </summary>
        internal string HandleSettingsRequest(ManagementRequest request)
        {
            if (request.RequestType == SettingsManagementRequestType.GetServiceSettings)
            {
                if (request.RequestType == SettingsManagementRequestType.GetServiceSettings && request.Service == MivabexServices.Manager)
                {
                    const string path = @"C:\Mivabex\Integrate\Settings\IntegrateManagerServiceSettings.json";
                    var out_settings = _worker.GetServiceSettings(path);
                    // A null from the worker becomes "{}" rather than the JSON literal null that
                    // serializing null would give.
                    if (out_settings == null) { return "{}"; }
                    return JsonConvert.SerializeObject(out_settings);
                }
                else if (request.RequestType == SettingsManagementRequestType.GetServiceSettings && request.Service == MivabexServices.Integrate)
                {
                    const string path = @"C:\Mivabex\Integrate\Settings\IntegrateServiceSettings.json";
                    var out_settings = _worker.GetIntegrateServiceSettings(path);
                    if (out_settings == null) { return "{}"; }
                    return JsonConvert.SerializeObject(out_settings);
                }
                else if (request.RequestType == SettingsManagementRequestType.GetServiceSettings && request.Service == MivabexServices.Pms)
                {
                    // The PMS file is chosen from the first stored integration whose process is
                    // EmisWeb, SystmOne or VisionAeros, in stored order. For example, if both
                    // EmisWeb and SystmOne are stored and EmisWeb comes first, the EmisWeb file is
                    // read. If none of them is stored, the path stays empty and the reply is "{}".
                    var path = string.Empty;
                    _store.GetAllIntegrations(out var integrations);
                    foreach (var integration in integrations)
                    {
                        if (integration.ProcessName == MivabexServices.EmisWeb) { path = @"C:\Mivabex\Integrate\Settings\IntegrateEmisWebServiceSettings.json"; break; }
                        else if (integration.ProcessName == MivabexServices.SystmOne) { path = @"C:\Mivabex\Integrate\Settings\IntegrateSystmOneServiceSettings.json"; break; }
                        else if (integration.ProcessName == MivabexServices.VisionAeros) { path = @"C:\Mivabex\Integrate\Settings\IntegrateVisionAerosServiceSettings.json"; break; }
                    }
                    if (string.IsNullOrEmpty(path)) { return "{}"; }

                    var out_settings = _worker.GetPmsServiceSettings(path);
                    if (out_settings == null) { return "{}"; }
                    return JsonConvert.SerializeObject(out_settings);
                }
                else if (request.RequestType == SettingsManagementRequestType.GetServiceSettings && request.Service == MivabexServices.Calling)
                {
                    const string path = @"C:\Mivabex\Integrate\Settings\IntegrateCallingServiceSettings.json";
                    var out_settings = _worker.GetCallingServiceSettings(path);
                    if (out_settings == null) { return "{}"; }
                    return JsonConvert.SerializeObject(out_settings);
                }
                else
                {
                    return "{}";
                }
            }
            else
            {
                return "{}";
            }
        }

        /// <summary>
        /// Only Debug comes from the request, and the name and port are fixed constants. The file
        /// is written and then read back, so the reply shows the settings as loaded, or "{}" if the
        /// read gives null.
        /// </summary>
        internal string HandleSettingsUpdateRequest(ManagerSettingsRequest settings)
        {
            const string path = @"C:\Mivabex\Integrate\Settings\IntegrateManagerServiceSettings.json";
            _worker.GenerateServiceSettings(path, MivabexServices.Manager, MivabexServiceTcpPorts.Manager, settings.Settings.Debug);
            var out_settings = _worker.GetServiceSettings(path);
            if (out_settings == null) { return "{}"; }
            return JsonConvert.SerializeObject(out_settings);
        }

        /// <summary>
        /// Writes Debug, Sites, ServerUrl and MivabexClientId from the request with the fixed
        /// Integrate name and port, then returns the file as read back.
        /// </summary>
        internal string HandleSettingsUpdateRequest(IntegrateSettingsRequest settings)
        {
            const string path = @"C:\Mivabex\Integrate\Settings\IntegrateServiceSettings.json";
            _worker.GenerateIntegrateServiceSettings(path, MivabexServices.Integrate, MivabexServiceTcpPorts.Integrate, settings.Settings.Debug, settings.Settings.Sites, settings.Settings.ServerUrl, settings.Settings.MivabexClientId);
            var out_settings = _worker.GetIntegrateServiceSettings(path);
            if (out_settings == null) { return "{}"; }
            return JsonConvert.SerializeObject(out_settings);
        }

        /// <summary>
        /// The process name picks both the file and the name written into it, and the port comes
        /// from the request. Any process other than the three PMS ones returns "{}" without writing
        /// anything.
        /// </summary>
        internal string HandleSettingsUpdateRequest(PmsSettingsRequest settings)
        {
            var path = string.Empty;
            if (settings.Settings.Process == MivabexServices.EmisWeb) { path = @"C:\Mivabex\Integrate\Settings\IntegrateEmisWebServiceSettings.json"; }
            else if (settings.Settings.Process == MivabexServices.SystmOne) { path = @"C:\Mivabex\Integrate\Settings\IntegrateSystmOneServiceSettings.json"; }
            else if (settings.Settings.Process == MivabexServices.VisionAeros) { path = @"C:\Mivabex\Integrate\Settings\IntegrateVisionAerosServiceSettings.json"; }
            else { return "{}"; }

            // A DataAnalyticsEnabled left unset is saved as false.
            _worker.GeneratePmsServiceSettings(path, settings.Settings.Process, settings.Settings.Port, settings.Settings.Debug, settings.Settings.Sites, settings.Settings.DataAnalyticsEnabled ?? false);
            var out_settings = _worker.GetPmsServiceSettings(path);
            if (out_settings == null) { return "{}"; }
            return JsonConvert.SerializeObject(out_settings);
        }

        /// <summary>
        /// The whole Settings object is handed to the worker, unlike the other overloads, which
        /// pass chosen fields.
        /// </summary>
        internal string HandleSettingsUpdateRequest(CallingSettingsRequest settings)
        {
            const string path = @"C:\Mivabex\Integrate\Settings\IntegrateCallingServiceSettings.json";
            _worker.GenerateCallingServiceSettings(path, settings.Settings);
            var out_settings = _worker.GetCallingServiceSettings(path);
            if (out_settings == null) { return "{}"; }
            return JsonConvert.SerializeObject(out_settings);
        }
    }
}
