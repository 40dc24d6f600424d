/*
 * Runs WireGuard VPN sessions for the agent. ConnectAsync picks a server, or takes one from a
 * Plain profile. For credential flows it posts a form to the server's connect endpoint and turns
 * the JSON reply into tunnel parameters or an error enum. It then hands those parameters to the
 * management service and polls its state until the tunnel is connected or the retry limit is
 * reached. Connect leaves SessionId or Username, Ip, Mac, SwitchIp, FarmId and LastTelrevoServer
 * in shared state. Disconnect stops the local tunnel and calls DisconnectFromServer in the
 * background, which reads that state to tell the server. Notifications about configuration files
 * and the VPN feature can force a disconnect, and ConfigureCallbacks must run before ConnectAsync
 * because two callbacks are invoked without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Extensions;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.LocalProxy;
using TelviVia.Agent.Core.Services.Payload.Commands;
using TelviVia.Agent.Grpc.Service;

using KeyValuePair = System.Collections.Generic.KeyValuePair<string, string>;

namespace TelviVia.Agent.Vpn.WireGuard
{
    /// <summary>
    /// WireGuard implementation of the VPN service base, using VpnConnectionProfileBase profiles
    /// and reporting file changes through VpnConfigurationChanged objects.
    /// </summary>
    public class WireGuardVpnService : VpnServiceBase<WireGuardVpnConfiguration, VpnConnectionProfileBase, VpnConfigurationChanged>
    {
        /// <summary>
        /// Finds the local network interface that routes to the chosen server; its MAC identifies
        /// this device to the server.
        /// </summary>
        private readonly INetworkHelper _networkHelper;
        private readonly ILogger<WireGuardVpnService> _logger;
        /// <summary>
        /// Owns the actual tunnel: start, stop, state polling, the connecting flag and the ping
        /// Endpoint.
        /// </summary>
        private readonly IVpnManagementService<WireGuardVpnConfiguration, WireGuardVpnConnectionData> _wireGuardManagementService;
        /// <summary>
        /// Holds the "WireGuardFarmId" map and the "VpnIP" entry; obtained from the Di container
        /// rather than the constructor.
        /// </summary>
        private readonly IKvStore _kvStore;
        private readonly IServerManager _serverManager;
        private readonly IHttpClientServiceWrapper _httpClientServiceWrapper;
        private readonly IHttpClientWrapper _httpClientWrapper;
        private readonly ILocalProxyManager _localProxyManager;
        private readonly IUiOnServiceConfigurationManager _uiOnServiceConfigurationManager;
        /// <summary>
        /// Reread from the service configuration manager at each connect and disconnect, so its
        /// Endpoint reflects the latest configuration when URLs are built.
        /// </summary>
        private IngestionConfiguration _ingestionConfiguration;

        /// <summary>
        /// Replaced by Configure. Supplies ParameterReplacement, the retry limit, the disconnect
        /// timeout and the health-check ping switch used throughout this class.
        /// </summary>
        private WireGuardVpnConfiguration _wireGuardManagementServiceConfiguration;
        /// <summary>
        /// Null until ConfigureCallbacks runs; GetVpnConfigurationFilesChanges checks for null
        /// before invoking it.
        /// </summary>
        private Action<VpnConfigurationChanged> _wireGuardVpnConfigurationChangedCallback;
        /// <summary>
        /// Invoked in ConnectAsync after authentication succeeds and before the tunnel starts;
        /// there is no null check, so ConfigureCallbacks must have run first.
        /// </summary>
        private Action _wireGuardVpnAuthenticationPerformedCallback;
        /// <summary>
        /// Invoked with the dequeued server address in non-Plain flows, with no null check.
        /// </summary>
        private Action<string> _wireGuardVpnServerChosenCallback;
        /// <summary>
        /// Config file name of the last connect attempt that reached the end of the try block. A
        /// configuration update that changes this file disconnects a live tunnel.
        /// </summary>
        private string _lastVpnConfigUsedToConnect;

        /// <summary>
        /// Endpoint paths are appended to LastTelrevoServer, which already ends with the ingestion
        /// endpoint.
        /// </summary>
        private const string ConnectWireGuardEndpoint = "/connect-wireguard";
        private const string ConnectWireGuardOAuthEndpoint = "/connect-wireguard-oauth";
        private const string DisconnectWireGuardEndpoint = "/disconnect-wireguard";
        /// <summary>
        /// Compared against WireGuardResponse.Result. "ok" is success; "error" is only checked on
        /// disconnect.
        /// </summary>
        private const string SuccessWireGuardApiResult = "ok";
        private const string ErrorWireGuardApiResult = "error";
        /// <summary>
        /// Message keys returned by the server. ConnectAsync maps each one, by exact case-sensitive
        /// string equality, to a VpnErrorEnum value.
        /// </summary>
        private const string ErrorInvalidUserApiMessage = "connect.wireguard.error.user.invalid";
        private const string Error2FaNotRequiredApiMessage = "wireguard.connect.error.user.2fa.notconfigured";
        private const string Error2FaRequiredApiMessage = "wireguard.connect.error.user.2fa";
        private const string Error2FaInvalidApiMessage = "wireguard.connect.error.2fa.invalid";
        private const string ErrorInvalidResponseApiMessage = "wireguard.connect.error.invalid.response";
        private const string ErrorUdsUnavailableApiMessage = "login.failed.uds.down";
        private const string ErrorOAuthTokenExpiredApiMessage = "login.oauth.expired.token";
        private const string ErrorOAuthIdOrTokenEmptyApiMessage = "wireguard.connect.error.oauthObjectId.or.token.empty";
        private const string ErrorOAuthUnexpectedTokenApiMessage = "login.oauth.unexpected.value";
        private const string ErrorOAuthInvalidTokenApiMessage = "login.oauth.invalid.key";
        private const string ErrorLoginRequestBlockedApiMessage = "login.request.blocked";
        private const string ErrorUserBlockedApiMessage = "login.failed.user.blocked";
        private const string ErrorPasswordExpiredApiMessage = "login.failed.password.expired";

        /// <summary>
        /// Wires dependencies, registers DisconnectFromServer with the management service and
        /// subscribes to both WireGuard notifications, which arrive in Notify.
        /// </summary>
        public WireGuardVpnService(IServiceConfigurationManager serviceConfigurationManager,
            IVpnManagementService<WireGuardVpnConfiguration, WireGuardVpnConnectionData> wireGuardManagementService,
            ILogger<WireGuardVpnService> logger,
            INetworkHelper networkHelper,
            IHttpClientServiceWrapper httpClientServiceWrapper,
            IHttpClientWrapper httpClientWrapper,
            IServerManager serverManager,
            SystemWrapper.IO.IFileWrap fileWrapper,
            SystemWrapper.IO.IDirectoryWrap directoryWrapper,
            IServiceNotificationManager serviceNotificationManager,
            ILocalProxyManager localProxyManager,
            IUiOnServiceConfigurationManager uiOnServiceConfigurationManager)
            : base(logger, fileWrapper, directoryWrapper)
        {
            _wireGuardManagementServiceConfiguration = serviceConfigurationManager.Get<WireGuardVpnConfiguration>();
            _wireGuardManagementService = wireGuardManagementService;
            // Gives the management service a way to notify the server when it tears the tunnel
            // down itself, using the same session state that Disconnect uses.
            _wireGuardManagementService.ConfigureCallbacks(DisconnectFromServer);
            _logger = logger;
            _ingestionConfiguration = serviceConfigurationManager.Get<IngestionConfiguration>();
            _networkHelper = networkHelper;
            _kvStore = Di.Get<IKvStore>();
            _serverManager = serverManager;
            _httpClientWrapper = httpClientWrapper;

            // Same folder name and extension that Configure creates and
            // GetVpnConfigurationFilesChanges scans for.
            VpnConfigFolderName = "wireguard";
            VpnConfigFileExtension = ".conf";
            _httpClientServiceWrapper = httpClientServiceWrapper;
            _uiOnServiceConfigurationManager = uiOnServiceConfigurationManager;
            // After this call, configuration and feature notifications are delivered to Notify on
            // this instance.
            serviceNotificationManager.Subscribe(this, new List<ServiceNotificationEnum>
            {
                ServiceNotificationEnum.WireGuardVpnConfigurationReceived,
                ServiceNotificationEnum.WireGuardVpnFeatureReceived
            });
            // Starts empty. GetFarmId sets it on each connect, and DisconnectFromServer adds
            // farmId and switchip to its form only when it is non-empty.
            FarmId = string.Empty;
            _httpClientServiceWrapper = httpClientServiceWrapper;
            _localProxyManager = localProxyManager;
        }

        /// <summary>
        /// Stores the three callbacks that ConnectAsync and GetVpnConfigurationFilesChanges call
        /// later; calling again replaces them.
        /// </summary>
        public override void ConfigureCallbacks(
            Action<VpnConfigurationChanged> wireGuardVpnConfigurationChangedCallback,
            Action wireGuardVpnAuthenticationPerformedCallback,
            Action<string> wireGuardVpnServerChosenCallback)
        {
            _wireGuardVpnConfigurationChangedCallback = wireGuardVpnConfigurationChangedCallback;
            _wireGuardVpnAuthenticationPerformedCallback = wireGuardVpnAuthenticationPerformedCallback;
            _wireGuardVpnServerChosenCallback = wireGuardVpnServerChosenCallback;
        }

        /// <summary>
        /// Delegates to the management service, so this flag and the service's IsConnecting are one
        /// value. GetStateAsync will not force a disconnect while it is true.
        /// </summary>
        public override bool TryingToConnect
        {
            get => _wireGuardManagementService.IsConnecting;
            set => _wireGuardManagementService.IsConnecting = value;
        }

        /// <summary>
        /// Creates a "wireguard" folder next to the executing assembly if it is missing, then
        /// stores the configuration and passes it to the management service, returning that
        /// service's result.
        /// </summary>
        public override VpnConfigureResult Configure(WireGuardVpnConfiguration configuration)
        {
            string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // If the assembly location cannot be resolved, only a warning is logged and
            // configuration still proceeds.
            if (assemblyLocation == null)
            {
                _logger.LogWarning("Cannot obtain the assembly location path");
            }
            else
            {
                string wireGuardPath = Path.Combine(assemblyLocation, "wireguard");
                if (!Directory.Exists(wireGuardPath))
                {
                    Directory.CreateDirectory(wireGuardPath);
                }
            }

            _wireGuardManagementServiceConfiguration = configuration;
            return _wireGuardManagementService.Configure(_wireGuardManagementServiceConfiguration);
        }

        /// <summary>
        /// Steps run in order: clear stale interfaces, choose a server, derive the MAC,
        /// authenticate or take Plain parameters, fire the authentication callback, start the
        /// tunnel and poll until connected. Early returns report failure with an ErrorEnum.
        /// Exceptions are caught, and a tunnel already started is stopped. TryingToConnect is reset
        /// in finally.
        /// </summary>
        public override async Task<ConnectVpnResponse> ConnectAsync(VpnConnectionProfileBase connectionProfile)
        {
            var response = ConnectVpnResponse.CreateInstance();
            // Returns before the try block, so nothing is stopped and TryingToConnect is left
            // untouched.
            if (!VpnEnabled)
            {
                _logger.LogWarning("Vpn connection is disabled");
                response.ResponseCommon.Succeeded = false;
                return response;
            }

            IServiceConfigurationManager serviceConfigurationManager = Di.Get<IServiceConfigurationManager>();
            _ingestionConfiguration = serviceConfigurationManager.Get<IngestionConfiguration>();
            string vpnConfigFileName = connectionProfile.ConfigFileName;
            Server chosenServer = null;

            try
            {
                // With forceDisconnect set and TryingToConnect still false, a Disconnected or
                // NetworkError state is torn down and reported as Unexpected. Any other result
                // here therefore means an interface is still up and must be stopped before
                // connecting again.
                VpnManagementServiceState vpnManagementServiceState = await GetStateAsync(true, true, "Start of new WireGuard connection");

                if (vpnManagementServiceState.State != VpnManagementServiceStateEnum.Unexpected)
                {
                    // We should not typically be in this situation, but it is what has happened in some end users and the corrective measure is to close the connection manually
                    _logger.LogWarning($"VPN is not disconnected when starting a new WireGuard connection. Current state: {vpnManagementServiceState.State}. Closing wg interfaces");

                    if (!_wireGuardManagementService.Stop())
                    {
                        _logger.LogWarning("There was a problem closing wg interfaces.");
                    }
                }

                // Credential flows always use the first server in the freshly fetched queue; there
                // is no fallback to the next one if it fails.
                if (connectionProfile.VpnFlowEnum != VpnFlowEnum.Plain)
                {
                    Queue<Server> servers = await _serverManager.GetServers(true);
                    if (servers.Count == 0)
                    {
                        _logger.LogWarning("There are no available servers. Cannot connect to VPN.");
                        response.ResponseCommon.Succeeded = false;
                        response.ErrorEnum = VpnErrorEnum.ServersQueueEmpty;
                        return response;
                    }

                    chosenServer = servers.Dequeue();
                    _wireGuardVpnServerChosenCallback(chosenServer.Address);
                }
                else
                {
                    // Plain flow: the SAML profile already names its server, so the server manager
                    // is not asked.
                    chosenServer = ((WireGuardVpnSamlConnectionProfile)connectionProfile).Server;
                }

                // The MAC comes from whichever interface routes to the server. Example: bytes
                // 00-1A-2B-3C-4D-5E become "001a2b3c4d5e" after the dashes are removed and the
                // text is lowercased.
                var networkInterface = await _networkHelper.GetInterfaceUsedToConnectTo(chosenServer.Address, TimeSpan.FromSeconds(5));
                var physicalAddress = networkInterface.GetPhysicalAddress().GetAddressBytes();
                Mac = BitConverter.ToString(physicalAddress).Replace("-", string.Empty).ToLower();

                // overwriteDnsServer stays false unless the server sends a parsable overwrite
                // flag.
                var parameters = new List<WireGuardVpnConnectionParameter>();
                var overwriteDnsServer = false;
                // Cleared so DisconnectFromServer identifies the user by this connect's session
                // id, or by username when there is none.
                SessionId = null;

                string password = string.Empty;
                Username = new SecureString();

                if (connectionProfile.VpnFlowEnum != VpnFlowEnum.Plain)
                {
                    string farmId = GetFarmId(vpnConfigFileName);

                    // Saml posts the password field to /connect-wireguard. Every other non-Plain
                    // flow posts a token field to /connect-wireguard-oauth.
                    string requestUrl = connectionProfile.VpnFlowEnum == VpnFlowEnum.Saml
                                    ? ConnectWireGuardEndpoint
                                    : ConnectWireGuardOAuthEndpoint;
                    var secretField = connectionProfile.VpnFlowEnum == VpnFlowEnum.Saml ? "password" : "token";
                    WireGuardVpnConnectionProfile profile = (WireGuardVpnConnectionProfile)connectionProfile;
                    string otp = profile.Otp.AsSimpleString();
                    password = profile.Password.AsSimpleString();

                    // Base form: secret, otp and MAC. Username or oauthObjectId, and farmId, are
                    // appended below depending on the flow.
                    var formUrlEncodedContents = new List<KeyValuePair>
                    {
                        new KeyValuePair(secretField, password),
                        new KeyValuePair("otp", otp),
                        new KeyValuePair("mac", Mac)
                    };

                    // Non-OAuth flows identify the user by username, which is also kept in
                    // Username for the later disconnect. OAuth sends the Keycloak OAuthObjectId
                    // instead and leaves Username empty.
                    if (connectionProfile.VpnFlowEnum != VpnFlowEnum.OAuth)
                    {
                        Username = new SecureString();
                        Username.From(profile.Username.AsSimpleString());
                        formUrlEncodedContents.Add(new KeyValuePair("username", Username.AsSimpleString()));
                        otp = profile.Otp.AsSimpleString();
                    }
                    else
                    {
                        var keycloakConfig = _uiOnServiceConfigurationManager.Get<KeycloakConfiguration>();
                        formUrlEncodedContents.Add(new KeyValuePair("oauthObjectId", keycloakConfig.OAuthObjectId));
                    }
                    // This repeats the previous branch for non-OAuth flows: From is called a second
                    // time on Username.
                    if (connectionProfile.VpnFlowEnum != VpnFlowEnum.OAuth)
                    {
                        Username.From(profile.Username.AsSimpleString());
                        otp = profile.Otp.AsSimpleString();
                    }

                    // A null client is reported the same way as an empty server queue.
                    HttpClient httpClient = await _httpClientServiceWrapper.GetWireGuardClient(chosenServer.Address);
                    if (httpClient == null)
                    {
                        _logger.LogWarning("There are no available servers. Cannot connect to VPN.");
                        response.ResponseCommon.Succeeded = false;
                        response.ErrorEnum = VpnErrorEnum.ServersQueueEmpty;
                        return response;
                    }

                    var builder = new StringBuilder();
                    // The base address and the ingestion endpoint are joined as plain text with no
                    // separator handling, so their slashes must already line up.
                    // DisconnectFromServer reuses LastTelrevoServer.
                    builder.Append(httpClient.BaseAddress);
                    builder.Append(_ingestionConfiguration.Endpoint);
                    LastTelrevoServer = builder.ToString();

                    // Logs the full URL, MAC and farm id, but not the credentials.
                    _logger.LogInformation($"Sending wg connect to endpoint: {LastTelrevoServer + requestUrl}. MAC: {Mac}. FarmId: {farmId}");

                    // farmId is sent only when a match for this config file was found in the
                    // store.
                    if (!string.IsNullOrEmpty(farmId))
                    {
                        formUrlEncodedContents.Add(new KeyValuePair("farmId", farmId));
                    }

                    // The local copy of the secret is cleared right after the post. The
                    // SecureString fields on the profile are left as they are.
                    HttpResponseMessage httpResponseMessage = await _httpClientServiceWrapper.PostAsFormAsync(LastTelrevoServer + requestUrl, new FormUrlEncodedContent(formUrlEncodedContents));
                    password = string.Empty;

                    string content = await httpResponseMessage.Content.ReadAsStringAsync();
                    // Only the length of the body is logged; the body itself, which may carry
                    // session data, is not written to the trace.
                    _logger.LogTrace("WireGuard connect response received ({ResponseLength} characters)", content.Length);

                    WireGuardResponse wireGuardResponse = await httpResponseMessage.Content.ReadAsJsonAsync<WireGuardResponse>();

                    // A user message from the server is passed to the caller on both success and
                    // failure paths.
                    if (wireGuardResponse != null && !string.IsNullOrEmpty(wireGuardResponse.UserMessage))
                    {
                        response.UserMessage = wireGuardResponse.UserMessage;
                    }

                    if (wireGuardResponse == null)
                    {
                        _logger.LogWarning($"Cannot deserialize WireGuardResponse. Probably server not return a valid json. MAC={Mac}");

                        response.ResponseCommon.Succeeded = false;
                        response.ErrorEnum = VpnErrorEnum.InvalidServerResponse;

                        return response;
                    }
                    else

                    {
                        // The Result field is checked before the HTTP status. A non-"ok" result
                        // returns a mapped error whatever the status code. An "ok" result with a
                        // non-success status falls through to the InvalidServerResponse branch
                        // below.
                        if (!wireGuardResponse.Result.Equals(SuccessWireGuardApiResult))
                        {
                            response.ResponseCommon.Succeeded = false;

                            if (!string.IsNullOrEmpty(wireGuardResponse.Message))
                            {
                                _logger.LogWarning("Server responded with the following error message: " + wireGuardResponse.Message);

                                // Known message keys map one-to-one to error enums. An unknown
                                // message is logged and leaves ErrorEnum at its default, while
                                // Succeeded is already false.
                                if (wireGuardResponse.Message.Equals(ErrorInvalidUserApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.Invalidusercredentials;
                                }
                                else if (wireGuardResponse.Message.Equals(Error2FaRequiredApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.Why2FaRequired;
                                }
                                else if (wireGuardResponse.Message.Equals(Error2FaInvalidApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.Invalid2Fa;
                                }
                                else if (wireGuardResponse.Message.Equals(Error2FaNotRequiredApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.Why2FaNotPresentButRequired;
                                }
                                else if (wireGuardResponse.Message.Equals(ErrorInvalidResponseApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.InvalidServerResponse;
                                }
                                else if (wireGuardResponse.Message.Equals(ErrorUdsUnavailableApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.UdsUnavailable;
                                }
                                else if (wireGuardResponse.Message.Equals(ErrorOAuthTokenExpiredApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.ErrorOAuthTokenExpired;
                                }
                                else if (wireGuardResponse.Message.Equals(ErrorOAuthUnexpectedTokenApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.ErrorOAuthUnexpectedToken;
                                }
                                else if (wireGuardResponse.Message.Equals(ErrorOAuthIdOrTokenEmptyApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.ErrorOAuthTokenOrIdIsEmpty;
                                }
                                else if (wireGuardResponse.Message.Equals(ErrorOAuthInvalidTokenApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.ErrorOAuthTokenIsInvalid;
                                }
                                else if (wireGuardResponse.Message.Equals(ErrorLoginRequestBlockedApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.Loginblocked;
                                    // Only the login-blocked case passes the server's Minutes
                                    // through, so the caller can show how long the block lasts.
                                    response.BlockedMinutes = wireGuardResponse.Minutes;
                                }
                                else if (wireGuardResponse.Message.Equals(ErrorUserBlockedApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.Userblocked;
                                }
                                else if (wireGuardResponse.Message.Equals(ErrorPasswordExpiredApiMessage))
                                {
                                    response.ErrorEnum = VpnErrorEnum.Passwordexpired;
                                }
                                else
                                {
                                    _logger.LogWarning("WireGuard server response is unexpected. MSG=" + wireGuardResponse.Message);
                                }
                            }

                            if (!string.IsNullOrEmpty(wireGuardResponse.Reason))
                            {
                                _logger.LogWarning("Server responded with the following error reason: " + wireGuardResponse.Reason);
                                // The server's reason becomes the caller-facing ErrorMessage,
                                // alongside any mapped ErrorEnum.
                                response.ErrorMessage = wireGuardResponse.Reason;
                            }

                            if (wireGuardResponse.Parameters != null)
                            {
                                foreach (var wireGuardParameter in wireGuardResponse.Parameters)
                                {
                                    _logger.LogWarning($"Server responded with the following error {wireGuardParameter.Key}: {wireGuardParameter.Value}");
                                }
                            }

                            // With neither Message nor Reason present, the error becomes
                            // InvalidServerParameters even if parameters were logged above.
                            if (string.IsNullOrEmpty(wireGuardResponse.Message) && string.IsNullOrEmpty(wireGuardResponse.Reason))
                            {
                                _logger.LogWarning("WireGuard parameters returned from server are null or empty. Parameters Message and Reason");
                                response.ErrorEnum = VpnErrorEnum.InvalidServerParameters;
                            }

                            return response;
                        }
                        else if (httpResponseMessage.IsSuccessStatusCode)
                        {
                            // The session id is kept so DisconnectFromServer can send it instead
                            // of the username.
                            if (wireGuardResponse.SessionId != null)
                            {
                                SessionId = new SecureString();
                                SessionId.From(wireGuardResponse.SessionId);
                            }

                            if (wireGuardResponse.Parameters != null)
                            {
                                // Runs before the loop so the ping Endpoint is chosen from the raw
                                // server keys, which still use ';' separators.
                                CheckEndpointConfiguration(wireGuardResponse.Parameters);

                                foreach (var wireGuardParameter in wireGuardResponse.Parameters)
                                {
                                    // The DNS overwrite flag is consumed here and never becomes a
                                    // tunnel parameter. bool.TryParse accepts "true" or "False" in
                                    // any case; on failure the out value is false.
                                    if (wireGuardParameter.Key == "wireGuardOverwriteDnsServer" || wireGuardParameter.Key == "overwriteDnsServer")
                                    {
                                        if (!bool.TryParse(wireGuardParameter.Value.ToString(), out overwriteDnsServer))
                                        {
                                            _logger.LogError($"The WireGuard parameter {wireGuardParameter.Key} cannot be parsed. {wireGuardParameter.Key}:{wireGuardParameter.Value}");
                                        }

                                        continue;
                                    }

                                    // Server keys are matched against ServerName.
                                    // GetConnectionParameters matches the same table by SamlName
                                    // instead. Keys absent from the table are only logged.
                                    if (_wireGuardManagementServiceConfiguration.ParameterReplacement.Any(x => x.ServerName == wireGuardParameter.Key))
                                    {
                                        var value = wireGuardParameter.Value.ToString();
                                        if (string.IsNullOrEmpty(value))
                                        {
                                            _logger.LogWarning("An empty parameter has been received from the server. Parameter Key: " + wireGuardParameter.Key);
                                        }
                                        else
                                        {
                                            SecureString secureStringValue = new SecureString();

                                            if (wireGuardParameter.Key == "wireGuardDnsServer" || wireGuardParameter.Key == "wireGuardAllowedIPs" || wireGuardParameter.Key == "dnsServer" || wireGuardParameter.Key == "allowedIPs")
                                            {
                                                secureStringValue.From(value.Replace(';', ','));
                                            }
                                            else
                                            {
                                                secureStringValue.From(value);
                                            }

                                            var replacementParameter = _wireGuardManagementServiceConfiguration.ParameterReplacement.Where(p => p.ServerName == wireGuardParameter.Key);
                                            // If several replacement entries share a ServerName,
                                            // the first entry's ConfigName is used as the
                                            // parameter name.
                                            parameters.Add(new WireGuardVpnConnectionParameter { Name = replacementParameter.First().ConfigName, Value = secureStringValue });
                                        }
                                    }
                                    else
                                    {
                                        _logger.LogWarning("A parameter has been received from the server which is not defined as a wireguard replacement parameter in the appsettings. Parameter Key: " + wireGuardParameter.Key);
                                    }
                                }
                            }
                            else
                            {
                                _logger.LogError("WireGuard connection cannot be initiated because no parameter has been received from the server");
                                response.ResponseCommon.Succeeded = false;
                                response.ErrorEnum = VpnErrorEnum.InvalidServerResponse;
                                return response;
                            }
                        }
                        else
                        {
                            _logger.LogWarning("WireGuard not returned a valid success status code. MAC address used to connect to server=" + Mac);
                            response.ResponseCommon.Succeeded = false;
                            response.ErrorEnum = VpnErrorEnum.InvalidServerResponse;
                            return response;
                        }
                    }
                }
                else
                {
                    // Plain flow: the profile already carries converted parameters, which are used
                    // as-is with no ParameterReplacement mapping. Its session id is preferred for
                    // the later disconnect; the username is stored only when there is no session
                    // id.
                    WireGuardVpnSamlConnectionProfile profile = (WireGuardVpnSamlConnectionProfile)connectionProfile;

                    if (profile.SessionId != null)
                    {
                        SessionId = new SecureString();
                        SessionId.From(profile.SessionId.AsSimpleString());
                    }
                    else
                    {
                        Username = new SecureString();
                        Username.From(profile.Username.AsSimpleString());
                    }

                    parameters = profile.Parameters;
                }

                _logger.LogDebug("Invoking WireGuard VPN Authentication Performed Callback");
                // Fires once authentication is complete, before the tunnel is started.
                _wireGuardVpnAuthenticationPerformedCallback();

                _logger.LogInformation("Trying to connect with wireguard. MAC address used to connect to server is " + Mac);
                var wireGuardVpnConnectionData = new WireGuardVpnConnectionData
                {
                    Parameters = parameters,
                    ConfigFileName = vpnConfigFileName,
                    OverwriteDnsServer = overwriteDnsServer,
                    ServerAddress = chosenServer.Address
                };
                // Set just before Start so that state checks elsewhere do not force a disconnect
                // while the handshake is pending; finally clears it.
                TryingToConnect = true;

                // The response from Start replaces the one built so far, so it decides Succeeded
                // from here on.
                response = await _wireGuardManagementService.Start(wireGuardVpnConnectionData);

                int vpnStatusCheckingRetriesCounter = 0;
                if (response.ResponseCommon.Succeeded)
                {
                    // This requires an "{\$IP}" parameter. Without one, FirstOrDefault returns
                    // null and the dereference throws, which is caught as a failed connect and
                    // stops the tunnel. The vpngw IP below is optional and may be null.
                    Ip = parameters.Where(param => param.Name.Equals("{\\$IP}")).FirstOrDefault().Value.AsSimpleString();
                    // The vpngw IP is optional. It is sent as switchip on disconnect when a farm
                    // id is present.
                    SwitchIp = parameters
                        .Where((param, index) => param.Name.Equals("{\\$vpngwIp}"))
                        .FirstOrDefault()
                        ?.Value
                        .AsSimpleString();

                    // Polls once a second. Example with MaximumWireGuardConnectRetries 3: counters
                    // 0, 1 and 2 keep waiting, and the fourth non-connected poll (counter 3) gives
                    // up after about four seconds. A limit of 0 gives up on the first failed poll.
                    while (true)
                    {
                        _logger.LogTrace("Checking wg status");

                        await Task.Delay(1000);
                        vpnManagementServiceState = await _wireGuardManagementService.GetState(true);

                        if (vpnManagementServiceState.State == VpnManagementServiceStateEnum.Connected)
                        {
                            _logger.LogInformation("Connection to wireguard is successful. Interface IP=" + Ip);
                            response.Interface = Ip;
                            response.BytesReceived = vpnManagementServiceState.BytesReceived;
                            response.BytesSent = vpnManagementServiceState.BytesSent;
                            // The reported server is the "{\$endpoint}" parameter value, not the
                            // address the server manager chose.
                            response.Server = parameters.Where((param, index) => param.Name.Equals("{\\$endpoint}")).FirstOrDefault().Value.AsSimpleString();

                            // Proxy activation happens only after the tunnel is confirmed
                            // connected.
                            await _localProxyManager.ActivateProxyIfNecessary(chosenServer, true, int.MinValue);

                            break;
                        }
                        else
                        {
                            // Only the debug label is chosen here; any state other than
                            // Disconnected is logged as the interface not being opened.
                            var state = vpnManagementServiceState.State == VpnManagementServiceStateEnum.Disconnected ? "No handshake" : "Interface not opened";
                            _logger.LogDebug($"WireGuard Status = {state} ; Bytes Received = {vpnManagementServiceState.BytesReceived} ; Bytes Sent = {vpnManagementServiceState.BytesSent}");

                            if (vpnStatusCheckingRetriesCounter++ >= _wireGuardManagementServiceConfiguration.MaximumWireGuardConnectRetries)
                            {
                                response.ResponseCommon.Succeeded = false;
                                // Other states, such as NetworkError, fail with Succeeded false
                                // but no specific ErrorEnum.
                                if (vpnManagementServiceState.State == VpnManagementServiceStateEnum.Disconnected)
                                {
                                    _logger.LogWarning("Unable to establish handshake connection with VPN server.");
                                    response.ErrorEnum = VpnErrorEnum.NoHandShake;
                                }
                                else if (vpnManagementServiceState.State == VpnManagementServiceStateEnum.Unexpected)
                                {
                                    _logger.LogWarning("Unable to open WireGuard interface.");
                                    response.ErrorEnum = VpnErrorEnum.InterfaceNotOpened;
                                }

                                // The tunnel is stopped on give-up so a failed handshake leaves no
                                // interface behind.
                                if (!_wireGuardManagementService.Stop())
                                {
                                    _logger.LogWarning("There was a problem closing the tunnel created for the connection to the WireGuard server.");
                                }

                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Start reported failure; interfaces are stopped in case a partial setup
                    // remains.
                    _logger.LogWarning("A problem has occurred when lifting the WireGuard tunnel. It seems that it is not possible to set up the tunnel. Closing wg interfaces");
                    if (!_wireGuardManagementService.Stop())
                    {
                        _logger.LogWarning("There was a problem closing wg interfaces.");
                    }
                }

                // Recorded for both success and a failed tunnel, but not on the early returns
                // above.
                _lastVpnConfigUsedToConnect = connectionProfile.ConfigFileName;
            }
            catch (HttpRequestException e)
            {
                // HTTP failures are logged and reported as unsuccessful. No Stop is called on this
                // path.
                _logger.LogException(e);
                response.ResponseCommon.Succeeded = false;
            }
            catch (TaskCanceledException)
            {
                _logger.LogError("The time limit for connecting to WireGuard VPN has been exceeded. The connection was terminated.");
                // A tunnel already started is stopped, so the failure leaves no half-open tunnel.
                if (response.ResponseCommon.Succeeded)
                {
                    _wireGuardManagementService.Stop();
                }

                response.ResponseCommon.Succeeded = false;
            }
            catch (Exception e)
            {
                _logger.LogException(e);
                // Succeeded is true here only when Start had reported success, so that is the only
                // case where a tunnel needs stopping.
                if (response.ResponseCommon.Succeeded)
                {
                    _wireGuardManagementService.Stop();
                }

                response.ResponseCommon.Succeeded = false;
            }
            finally
            {
                // Also runs on the early returns inside try, so the connecting flag never stays
                // set after this method exits.
                TryingToConnect = false;
            }

            return response;
        }

        /// <summary>
        /// Reads the management state, with a refresh if requested, and fills in the interface IP
        /// when connected. It can also tear down a dead tunnel.
        /// </summary>
        public override async Task<VpnManagementServiceState> GetStateAsync(bool forceRefresh, bool forceDisconnect, string disconnectReason)
        {
            VpnManagementServiceState state = await _wireGuardManagementService.GetState(forceRefresh);

            if (state.State == VpnManagementServiceStateEnum.Connected)
            {
                state.VpnInterface = Ip;
            }

            _logger.LogTrace($"VPN Status: {state.State}; forceRefresh: {forceRefresh}; forceDisconnect: {forceDisconnect}; disconnectReason: {disconnectReason}");

            // The teardown runs only on request and never during a connect, and only for
            // Disconnected (no handshake) or NetworkError states.
            if (forceDisconnect && !TryingToConnect && (state.State == VpnManagementServiceStateEnum.Disconnected || state.State == VpnManagementServiceStateEnum.NetworkError))
            {
                _logger.LogInformation("Closing WireGuard connections: " + disconnectReason);
                string reason = state.State == VpnManagementServiceStateEnum.Disconnected ? "No handshake" : "Lost connection";
                _logger.LogInformation("Closing VPN interface because status is: " + reason);
                await Disconnect();
                // The caller sees Unexpected after teardown; ConnectAsync's pre-check treats that
                // value as having nothing left to close.
                state.State = VpnManagementServiceStateEnum.Unexpected;
            }

            return state;
        }

        /// <summary>
        /// Succeeded reflects the local Stop. The server notification runs in the background and
        /// may later set Succeeded to false on the response already returned.
        /// </summary>
        public override async Task<DisconnectVpnResponse> Disconnect(bool asyncWait = false)
        {
            var response = DisconnectVpnResponse.CreateInstance();
            response.ResponseCommon.Succeeded = false;

            IServiceConfigurationManager serviceConfigurationManager = Di.Get<IServiceConfigurationManager>();
            _ingestionConfiguration = serviceConfigurationManager.Get<IngestionConfiguration>();

            try
            {
                _logger.LogTrace("Closing WireGuard connections");
                // A local Stop failure does not prevent the server notification below.
                bool ok = _wireGuardManagementService.Stop();
                response.ResponseCommon.Succeeded = ok;
                if (ok)
                {
                    // After a successful stop the proxy status checker ends and the local proxy
                    // backup restore task starts.
                    _localProxyManager.StopProxyStatusCheckerTask();
                    _localProxyManager.StartLocalProxyBackupRestoreTask();
                }
                else
                {
                    _logger.LogError("Could not disconnect from the WireGuard network connection");
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }

            // Runs DisconnectFromServer in the background. Its own errors are logged and mark the
            // shared response as failed.
            Task disconnectTask = Task.Run(async () =>
            {
                try
                {
                    _logger.LogInformation("Disconnecting user from server");
                    await DisconnectFromServer();
                }
                catch (HttpRequestException e)
                {
                    _logger.LogExceptionAsError(e);
                    response.ResponseCommon.Succeeded = false;
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                    response.ResponseCommon.Succeeded = false;
                }
            });

            // With asyncWait the caller waits at most VpnDisconnectionTimeoutInSeconds; if the
            // server call runs longer, WaitAsync throws TimeoutException to the caller. Without
            // asyncWait the method returns right away.
            if (asyncWait)
            {
                int timeoutInSeconds = _wireGuardManagementServiceConfiguration.VpnDisconnectionTimeoutInSeconds;
                await disconnectTask.WaitAsync(TimeSpan.FromSeconds(timeoutInSeconds));
            }

            return response;
        }

        /// <summary>
        /// Routes the two subscribed notification types to their handlers; any other notification
        /// is ignored.
        /// </summary>
        public override async Task Notify(IServiceNotification serviceNotification, CancellationToken cancellationToken)
        {
            if (serviceNotification is WireGuardVpnConfigurationReceived vpnConfigurationReceived)
            {
                await GetVpnConfigurationFilesChanges(vpnConfigurationReceived, cancellationToken);
            }
            else if (serviceNotification is WireGuardVpnFeatureReceived vpnFeatureReceived)
            {
                await ConfigureFeature(vpnFeatureReceived, cancellationToken);
            }
        }

        /// <summary>
        /// The store holds one JSON object keyed by config file name without extension. Example:
        /// "office.conf" looks up the token whose Path is "office". FarmId takes the match, or an
        /// empty string, which is also returned, when there is none.
        /// </summary>
        public override string GetFarmId(string configFileName)
        {
            var value = _kvStore.Get("WireGuardFarmId", true);
            string farmId = string.Empty;
            // FarmId is reset first, so a farm id from a previous config file is not kept when
            // this file has no entry.
            FarmId = farmId;

            if (value != null)
            {
                // Each child value's Path is its property name in the stored object, which is
                // compared to the file name without its extension.
                JToken jsonObj = (JToken)value;
                var filename = Path.GetFileNameWithoutExtension(configFileName);

                foreach (var token in jsonObj.Values())
                {
                    if (token.Path.Equals(filename))
                    {
                        farmId = token.ToString();
                        FarmId = farmId;
                        break;
                    }
                }
            }

            return farmId;
        }

        /// <summary>
        /// SAML counterpart of the parameter mapping in ConnectAsync. Keys are matched by SamlName,
        /// DNS and AllowedIPs lists change ';' to ','. The first matching ConfigName names each
        /// result. Empty or unknown keys are logged and skipped.
        /// </summary>
        public override List<WireGuardVpnConnectionParameter> GetConnectionParameters(IDictionary<string, JToken> parameters)
        {
            // May set the management ping Endpoint from the raw keys before they are converted.
            CheckEndpointConfiguration(parameters);

            var wireGuardParameters = new List<WireGuardVpnConnectionParameter>();

            foreach (var wireGuardParameter in parameters)
            {
                if (_wireGuardManagementServiceConfiguration.ParameterReplacement.Any(x => x.SamlName == wireGuardParameter.Key))
                {
                    var value = wireGuardParameter.Value.ToString();
                    if (string.IsNullOrEmpty(value))
                    {
                        _logger.LogWarning("An empty parameter has been received from the server. Parameter Key: " + wireGuardParameter.Key);
                    }
                    else
                    {
                        SecureString secureStringValue = new SecureString();

                        if (wireGuardParameter.Key == "wireGuardDnsServer" || wireGuardParameter.Key == "wireGuardAllowedIPs" || wireGuardParameter.Key == "dnsServer" || wireGuardParameter.Key == "allowedIPs")
                        {
                            secureStringValue.From(value.Replace(';', ','));
                        }
                        else
                        {
                            secureStringValue.From(value);
                        }

                        var replacementParameter = _wireGuardManagementServiceConfiguration.ParameterReplacement.Where(p => p.SamlName == wireGuardParameter.Key);
                        wireGuardParameters.Add(new WireGuardVpnConnectionParameter { Name = replacementParameter.First().ConfigName, Value = secureStringValue });
                    }
                }
                else
                {
                    _logger.LogWarning("A parameter has been received from the server which is not defined as a wireguard replacement parameter in the appsettings. Parameter Key: " + wireGuardParameter.Key);
                }
            }

            return wireGuardParameters;
        }

        /// <summary>
        /// Uses cached state and never forces a disconnect, so it is only a connectivity check.
        /// </summary>
        private async Task<bool> IsConnectedAsync()
        {
            VpnManagementServiceState state = await GetStateAsync(false, false, string.Empty);

            return state.State == VpnManagementServiceStateEnum.Connected;
        }

        /// <summary>
        /// Disabling the feature drops a live tunnel; enabling it does nothing here.
        /// </summary>
        private async Task ConfigureFeature(WireGuardVpnFeatureReceived request, CancellationToken cancellationToken)
        {
            // The work runs through Task.Run with the notification's cancellation token, and the
            // caller awaits it.
            await Task.Run(async () =>
            {
                if (!request.Enabled && await IsConnectedAsync())
                {
                    _logger.LogInformation("Closing WireGuard connections: Vpn feature changes");
                    await Disconnect();
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Stores the farm id map, computes which config files changed and disconnects if the file
        /// in use changed. It then reports the changed files and the files on disk through the
        /// configuration callback.
        /// </summary>
        private async Task GetVpnConfigurationFilesChanges(WireGuardVpnConfigurationReceived request, CancellationToken cancellationToken)
        {
            AgentVpnConfig config = request.Config;

            if (request.FarmId != null)
            {
                // The whole stored map is replaced. A null FarmId keeps the previous map.
                _kvStore.AddOrUpdate("WireGuardFarmId", request.FarmId, (key, oldValue) => request.FarmId);
            }

            List<string> changedVpnConfigFileNames = GetVpnConfigurationChanges(config);

            // Disconnects only when the file used by the last connect changed and the tunnel is
            // currently connected.
            if (changedVpnConfigFileNames.Any() && changedVpnConfigFileNames.Contains(_lastVpnConfigUsedToConnect) && await IsConnectedAsync())
            {
                _logger.LogInformation("Closing WireGuard connections: VPN Configuration file changed");
                await Disconnect();
            }

            if (_wireGuardVpnConfigurationChangedCallback != null)
            {
                var directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Scans the wireguard folder next to the assembly, including subfolders, for .conf
                // files.
                var files = Directory.GetFiles(Path.Combine(directoryName, "wireguard"), "*.conf", SearchOption.AllDirectories);
                // Only bare file names are reported, so subfolder paths are dropped and the same
                // name in two folders appears twice.
                var existingVpnConfigFiles = files.Select(Path.GetFileName).ToArray();

                _wireGuardVpnConfigurationChangedCallback(
                    new WireGuardVpnConfigurationChanged
                    {
                        ChangedVpnConfigFileNames = changedVpnConfigFileNames,
                        ExistingVpnConfigFileNames = existingVpnConfigFiles.Where(f => f.Length > 0).ToList()
                    });
            }
        }

        /// <summary>
        /// Tells the server the session has ended. It needs a session id or username plus Ip and
        /// Mac, and does nothing otherwise. It is called from Disconnect and from the management
        /// service's callback.
        /// </summary>
        private async Task DisconnectFromServer()
        {
            if ((SessionId != null && !string.IsNullOrEmpty(SessionId.AsSimpleString())) ||
                            (Username != null && !string.IsNullOrEmpty(Username.AsSimpleString())))

            {
                if (!string.IsNullOrEmpty(Ip) && !string.IsNullOrEmpty(Mac))
                {
                    _logger.LogInformation("Trying to disconnect with WireGuard. WireGuard IP is " + Ip + " and MAC address used to connect to server is " + Mac);
                    // The client is requested with a null address, not the server chosen at
                    // connect time.
                    HttpClient httpClient = await _httpClientServiceWrapper.GetWireGuardClient(null);

                    if (httpClient != null)
                    {
                        // The configured disconnect timeout is applied to this client before it is
                        // handed to the HTTP wrapper.
                        httpClient.Timeout = TimeSpan.FromSeconds(_wireGuardManagementServiceConfiguration.VpnDisconnectionTimeoutInSeconds);
                        _httpClientWrapper.SetHttpClient(httpClient);

                        // LastTelrevoServer is rebuilt only if no connect in this process has set
                        // it.
                        if (string.IsNullOrEmpty(LastTelrevoServer))
                        {
                            var builder = new StringBuilder();
                            builder.Append(httpClient.BaseAddress);
                            builder.Append(_ingestionConfiguration.Endpoint);
                            LastTelrevoServer = builder.ToString();
                        }

                        _logger.LogDebug($"Sending wg disconnect to endpoint: {LastTelrevoServer + DisconnectWireGuardEndpoint}. IP: {Ip}. MAC: {Mac}. FarmId: {FarmId}");

                        // The session id is preferred as the user identifier; the username is used
                        // only when there is no session id.
                        var user = SessionId != null ? "sessionId" : "username";
                        var userValue = SessionId != null ? SessionId.AsSimpleString() : Username.AsSimpleString();
                        HttpResponseMessage response;

                        // farmId and switchip are sent only when a farm id was found at connect
                        // time.
                        if (!string.IsNullOrEmpty(FarmId))
                        {
                            response = await _httpClientWrapper.PostAsync(LastTelrevoServer + DisconnectWireGuardEndpoint, new FormUrlEncodedContent(
                                new List<KeyValuePair>
                                    {
                                        new KeyValuePair(user, userValue),
                                        new KeyValuePair("ip", Ip),
                                        new KeyValuePair("mac", Mac),
                                        new KeyValuePair("farmId", FarmId),
                                        new KeyValuePair("switchip", SwitchIp)
                                    }));
                        }
                        else
                        {
                            response = await _httpClientWrapper.PostAsync(LastTelrevoServer + DisconnectWireGuardEndpoint, new FormUrlEncodedContent(
                                new List<KeyValuePair>
                                    {
                                        new KeyValuePair(user, userValue),
                                        new KeyValuePair("ip", Ip),
                                        new KeyValuePair("mac", Mac)
                                    }));
                        }

                        var jsonResponse = await response.Content.ReadAsJsonAsync<WireGuardResponse>();

                        if (jsonResponse == null)
                        {
                            _logger.LogWarning("Cannot deserialize WireGuardResponse. Probably server not return a valid json. MAC=" + Mac);
                        }
                        else
                        {
                            _logger.LogDebug("Server responded '" + JsonConvert.SerializeObject(jsonResponse) + "'");

                            // On success the stored VpnIP, Username, Mac and Ip are cleared.
                            // Because Ip and Mac are now empty, a repeated call skips the server
                            // request.
                            if (jsonResponse.Result.Equals(SuccessWireGuardApiResult))
                            {
                                _kvStore.AddOrUpdate("VpnIP", null, (key, oldValue) => null);
                                Username = null;
                                Mac = Ip = null;
                                _logger.LogInformation("Successfully sent WireGuard disconnection");
                            }
                            else if (jsonResponse.Result.Equals(ErrorWireGuardApiResult))
                            {
                                var reason = jsonResponse.Reason;
                                if (!string.IsNullOrEmpty(reason))
                                {
                                    _logger.LogWarning("An error occurred when disconnecting the VPN with WireGuard and the server reported the following reason: " + reason);
                                }
                                else
                                {
                                    _logger.LogWarning("An error occurred while disconnecting the VPN with WireGuard and the server did not report any reason");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached only when no HTTP client could be obtained; the session state is
                        // kept.
                        string userId = Username != null ? Username.AsSimpleString() : string.Empty;
                        _logger.LogError("Could not disconnect the WireGuard user " + userId + " from the server");
                    }
                }
            }
        }

        private void CheckEndpointConfiguration(IDictionary<string, JToken> parameters)
        {
            if (_wireGuardManagementServiceConfiguration.VpnConnectivityHealthCheckPingEnabled &&
                parameters.ContainsKey("wireGuardVpngwIp"))
            {
                if (parameters.TryGetValue("wireGuardVpngwIp", out var vpngwIp))
                {
                    var wireGuardVpngwIp = vpngwIp.ToString();
                    _logger.LogInformation($"Received vpn gw ip: {wireGuardVpngwIp}");

                    if (parameters.ContainsKey("wireGuardAllowedIPs"))
                    {
                        if (parameters.TryGetValue("wireGuardAllowedIPs", out var allowedIPs))
                        {
                            var wireGuardAllowedIPs = allowedIPs.ToString();
                            _logger.LogInformation($"Received vpn allowed IPs: {wireGuardAllowedIPs}");
                            var vpngwIpInAllowedIPs = wireGuardAllowedIPs
                                .Split(";")
                                .Any(x => IpAddressHelper.IsIpInRange(wireGuardVpngwIp, x));
                            if (vpngwIpInAllowedIPs)
                            {
                                _wireGuardManagementService.Endpoint = wireGuardVpngwIp;
                            }
                            else
                            {
                                _logger.LogWarning("Misconfiguration detected with vpn node. " +
                                                   "The ping functionality will not be used to check connectivity with the node " +
                                                   "because it is not an IP within the AllowedIPs range.");
                            }
                        }
                        else
                        {
                            _logger.LogWarning("Parameter wireGuardAllowedIPs received with invalid value");
                        }
                    }
                }
                else
                {
                    _logger.LogWarning("Parameter wireGuardVpngwIp received with invalid value");
                }
            }
        }
    }
}
