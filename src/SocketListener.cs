/*
 * Answers management requests from the socket served by AsyncSocketServer, which calls
 * ParseReceivedMessage with each received string. The string is first deserialized as a
 * ManagementRequest so its key can be checked. A task tied to the shared cancellation token then
 * deserializes it again into the type that the key and target service call for. It passes that
 * request to a fresh ServiceRequestHandler and writes the handler's string back on the same
 * socket. Parse and validation errors are logged by the catch blocks; errors inside the task are
 * logged by its continuations.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;
using IntegrateManagerService.Models;

namespace IntegrateManagerService
{
    class SocketListener : AsyncSocketServer
    {
        private readonly RunningStorage _store;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private IPEndPoint _ipEndPoint;
        private SharedSettingsWorker _sharedSettingsWorker;
        private readonly IServiceActions _serviceActions;
        /// <summary>
        /// Replies are encoded as ASCII, so any character outside that range is sent as '?'.
        /// </summary>
        private readonly Encoding _encoding = Encoding.ASCII;

        internal SocketListener(RunningStorage store, Log log, IPEndPoint ipEndpoint, SharedSettingsWorker settingsWorker, IServiceActions serviceActions, CancellationTokenSource cancellationTokenSource = null) : base (log, cancellationTokenSource) {
            RunningLog = log;
            _store = store;
            _ipEndPoint = ipEndpoint;
            _sharedSettingsWorker = settingsWorker;
			_serviceActions = serviceActions;
            // The base class gets the argument as passed, which may be null. This field falls back
            // to a fresh source, so the task code below can read its token without a null check.
            _cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
        }

        public void Start() {
            // Only the port is handed to the listening loop; the endpoint's address is not passed
            // on.
            StartListening(_ipEndPoint.Port);
        }

        protected override void ParseReceivedMessage(Socket socketHandler, string socketReceivedString)
        {
            if (string.IsNullOrEmpty(socketReceivedString))
            {
                RunningLog.DebugLogMessage(nameof(SocketListener) + " : ParseReceivedMessage", "Empty message received. No data to be parsed");
                return;
            }
            RunningLog.DebugLogMessage(nameof(SocketListener) + " : ParseReceivedMessage", "Handling received request...");
            ManagementRequest baseRequest = null;
            try
            {
                baseRequest = JsonConvert.DeserializeObject<ManagementRequest>(socketReceivedString);
                if (!ManagementRequestTypes.IsValid(baseRequest.Key))
                {
                    // An unknown key throws here and is logged by the general catch, so the client
                    // gets no reply.
                    throw new Exception($"Management request type invalid: {baseRequest.Key}");
                }
                var handler = new ServiceRequestHandler(_store, RunningLog, _sharedSettingsWorker, _serviceActions);
                // If the key is valid but is neither Services nor Settings, nothing below assigns
                // result and zero bytes are sent.
                var result = string.Empty;
                var handleRequestTask = new Task(() =>
                {
                    // Returning here still completes the task normally, so the success
                    // continuation logs and nothing is sent. If the token is already cancelled
                    // before Start, Start throws instead and the general catch logs it.
                    if (_cancellationTokenSource.IsCancellationRequested) return;
                    if (baseRequest.Key == ManagementRequestTypes.Services)
                    {
                        var request = JsonConvert.DeserializeObject<ServiceManagementRequest>(socketReceivedString);
                        result = handler.HandleServiceRequest(request);
                    }
                    else if (baseRequest.Key == ManagementRequestTypes.Settings)
                    {
                        var request = JsonConvert.DeserializeObject<ManagementRequest>(socketReceivedString);
                        // Requests for settings go to one handler method. Every other settings
                        // request is treated as an update and typed by its target service; for
                        // example, the Pms service deserializes into PmsSettingsRequest.
                        if (request.RequestType == SettingsManagementRequestType.GetServiceSettings)
                        {
                            result = handler.HandleSettingsRequest(request);
                        } else {
                            if (request.Service == MivabexServices.Manager) {
                                result = handler.HandleSettingsUpdateRequest(JsonConvert.DeserializeObject<ManagerSettingsRequest>(socketReceivedString));
                            }
                            else if (request.Service == MivabexServices.Integrate) {
                                result = handler.HandleSettingsUpdateRequest(JsonConvert.DeserializeObject<IntegrateSettingsRequest>(socketReceivedString));
                            }
                            else if (request.Service == MivabexServices.Pms) {
                                result = handler.HandleSettingsUpdateRequest(JsonConvert.DeserializeObject<PmsSettingsRequest>(socketReceivedString));
                            }
							else if (request.Service == MivabexServices.Calling) {
								result = handler.HandleSettingsUpdateRequest(JsonConvert.DeserializeObject<CallingSettingsRequest>(socketReceivedString));
							}
                            else {
                                // An update for a service with no typed request gets an empty JSON
                                // object as its reply.
                                result = "{}";
                            }
                        }
                    }
                    var resultBytes = _encoding.GetBytes(result);
                    socketHandler.Send(resultBytes);
                    return;
                }, _cancellationTokenSource.Token);
                // Exactly one of these three continuations runs, matching the task's final state:
                // faulted, completed or cancelled. A fault logs only this fixed text, not the
                // exception itself.
                handleRequestTask.ContinueWith((_) => RunningLog.LogError($"{nameof(SocketListener)} : ParseReceivedMessage", "Unknown exception thrown attempting to start new ServiceRequestHandler thread"), TaskContinuationOptions.OnlyOnFaulted);
                handleRequestTask.ContinueWith((_) => RunningLog.DebugLogMessage($"{nameof(SocketListener)} : ParseReceivedMessage", "Successfully handled socket request"), TaskContinuationOptions.OnlyOnRanToCompletion);
                handleRequestTask.ContinueWith((_) => RunningLog.DebugLogMessage($"{nameof(SocketListener)} : ParseReceivedMessage", "Cancelling SocketListener.ParseReceivedMessage task..."), TaskContinuationOptions.OnlyOnCanceled);
                // Start queues the task on the default scheduler, so ParseReceivedMessage returns
                // before the reply is sent.
                handleRequestTask.Start();
            }
            catch (JsonReaderException e)
            {
                // Raised by the first deserialization when the text is malformed; parse errors
                // inside the task go to the fault continuation instead.
                RunningLog.LogError(nameof(SocketListener) + " : ParseReceivedMessage", $"Malformed json data in request: {e}");
            }
            catch (Exception e)
            {
                RunningLog.LogError(nameof(SocketListener) + " : ParseReceivedMessage", $"Unknown exception thrown whilst attempting to parse Json Data. Exception: {e}");
            }
        }
    }
}
