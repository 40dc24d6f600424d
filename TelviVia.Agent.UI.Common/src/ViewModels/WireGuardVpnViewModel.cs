/*
 * Drives one VPN session per instance. CheckUriSchemeContent runs the whole path: it configures
 * the service, polls for the file, parses it, and passes the result to Connect, which starts the
 * connection and then polls the tunnel state. Disconnect can come from the button or from Connect
 * when the tunnel is lost. Both routes cancel the shared token, which ends any waiting or polling,
 * and both share one disconnect task, guarded by the same lock as the connection start. SetStatus
 * and ShowError set the bound properties that the window shows.
 */
using System.Security;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Extensions;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.Payload.Commands;
using TelviVia.Agent.Grpc.Service;
using TelviVia.Agent.UI.Common.Models;
using TelviVia.Agent.Vpn;
using TelviVia.Agent.Vpn.WireGuard;

namespace TelviVia.Agent.UI.Common.ViewModels;

/// <summary>
/// The VPN window: waits for the data the browser link hands over (the copy of the program the
/// link starts writes it to the "onnacsoluble" file), connects the WireGuard tunnel with it,
/// follows the tunnel while it is up, and disconnects on request or when the tunnel is lost. The
/// callback given by ConfigureCallbacks is told when the window's work is over (true when the
/// tunnel had been connected).
/// </summary>
public class WireGuardVpnViewModel : ReactiveObject
{
    /// <summary>
    /// Looked for in the temp folder on Windows and in /tmp on other platforms.
    /// </summary>
    private const string UriSchemeFileName = "onnacsoluble";
    /// <summary>
    /// SetStatus fills {0} with Connected, Disconnected, Error or Connecting to pick the logo
    /// resource.
    /// </summary>
    private const string LogoUriFormat = "resm:TelviVia.Agent.UI.Common.Assets.TelviVia_Logo_{0}.png?assembly=TelviVia.Agent.UI.Common";
    /// <summary>
    /// How often to look for the file; there is no overall time limit.
    /// </summary>
    private static readonly TimeSpan UriSchemeCheckInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan StateCheckInterval = TimeSpan.FromSeconds(2);

    private readonly ILogger<WireGuardVpnViewModel> _logger;
    private readonly IVpnService<WireGuardVpnConfiguration, VpnConnectionProfileBase, VpnConfigurationChanged> _vpnService;
    /// <summary>
    /// Canceled by the first Disconnect and never replaced, so once it fires, every later wait or
    /// poll on this instance ends at once.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Serializes the connection start against the disconnect start, so a disconnect either keeps
    /// the connection from starting or sees its task.
    /// </summary>
    private readonly object _disconnectLock = new();
    private Action<bool> _disconnectedCallback;
    /// <summary>
    /// Stays null if the connection never started; Disconnect then skips the service calls.
    /// </summary>
    private Task<ConnectVpnResponse> _connectTask;
    /// <summary>
    /// Created once; every later Disconnect call returns this same task.
    /// </summary>
    private Task _disconnectTask;

    private VpnStatusEnum _vpnStatusEnum;
    private string _appLogoStatusSource;
    private string _connectPhase;
    private string _vpnInterface;
    private string _vpnDataReceived;
    private string _vpnDataSent;
    private string _vpnError;
    private string _errorInfo;
    private bool _displayErrorInfo;
    private Thickness _errorTextMargin;
    private string _serverUsed;
    private string _buttonText;
    private bool _canDisconnect;

    public WireGuardVpnViewModel()
    {
        _logger = Di.Get<ILogger<WireGuardVpnViewModel>>();
        // Resolved here so the service is subscribed to the configuration notifications before
        // the payload reply arrives.
        _vpnService = Di.Get<IVpnService<WireGuardVpnConfiguration, VpnConnectionProfileBase, VpnConfigurationChanged>>();
        // The first callback only logs configuration changes, the second moves the window to
        // Connecting with the opening-tunnel phase, and the third shows the server that the
        // service reports.
        _vpnService.ConfigureCallbacks(
            changed => _logger.LogInformation("WireGuard configuration files changed"),
            () =>
            {
                SetStatus(VpnStatusEnum.Connecting);
                ConnectPhase = Resources.ViewModels.WireGuardVpnViewModel.PhaseOpeningTunnel;
            },
            server => ServerUsed = server);

        // Starting state: disconnected, with an enabled Cancel button so the user can stop the
        // wait before anything connects.
        SetStatus(VpnStatusEnum.Disconnected);
        ButtonText = Resources.ViewModels.WireGuardVpnViewModel.ButtonCancel;
        CanDisconnect = true;
        Copy = Resources.ViewModels.WireGuardVpnViewModel.CopyHint;
    }

    public VpnStatusEnum VpnStatusEnum
    {
        get => _vpnStatusEnum;
        private set => this.RaiseAndSetIfChanged(ref _vpnStatusEnum, value);
    }

    public string AppLogoStatusSource
    {
        get => _appLogoStatusSource;
        private set => this.RaiseAndSetIfChanged(ref _appLogoStatusSource, value);
    }

    /// <summary>
    /// What the connection is waiting for, shown beside the status; empty when nothing.
    /// </summary>
    public string ConnectPhase
    {
        get => _connectPhase;
        private set => this.RaiseAndSetIfChanged(ref _connectPhase, value);
    }

    public string VpnInterface
    {
        get => _vpnInterface;
        private set => this.RaiseAndSetIfChanged(ref _vpnInterface, value);
    }

    public string VpnDataReceived
    {
        get => _vpnDataReceived;
        private set => this.RaiseAndSetIfChanged(ref _vpnDataReceived, value);
    }

    public string VpnDataSent
    {
        get => _vpnDataSent;
        private set => this.RaiseAndSetIfChanged(ref _vpnDataSent, value);
    }

    public string VpnError
    {
        get => _vpnError;
        private set => this.RaiseAndSetIfChanged(ref _vpnError, value);
    }

    /// <summary>
    /// Details of the error for support; the info button shows and copies them.
    /// </summary>
    public string ErrorInfo
    {
        get => _errorInfo;
        private set => this.RaiseAndSetIfChanged(ref _errorInfo, value);
    }

    public bool DisplayErrorInfo
    {
        get => _displayErrorInfo;
        private set => this.RaiseAndSetIfChanged(ref _displayErrorInfo, value);
    }

    /// <summary>
    /// Leaves room for the info button left of the error text while it is shown.
    /// </summary>
    public Thickness ErrorTextMargin
    {
        get => _errorTextMargin;
        private set => this.RaiseAndSetIfChanged(ref _errorTextMargin, value);
    }

    public string ServerUsed
    {
        get => _serverUsed;
        private set => this.RaiseAndSetIfChanged(ref _serverUsed, value);
    }

    public string Copy { get; }

    public string ButtonText
    {
        get => _buttonText;
        private set => this.RaiseAndSetIfChanged(ref _buttonText, value);
    }

    public bool CanDisconnect
    {
        get => _canDisconnect;
        private set => this.RaiseAndSetIfChanged(ref _canDisconnect, value);
    }

    public void ConfigureCallbacks(Action<bool> disconnectedCallback)
    {
        _disconnectedCallback = disconnectedCallback;
    }

    /// <summary>
    /// Waits for the browser link's data, connects with it and follows the tunnel until it is
    /// disconnected. Invalid data is shown as an error.
    /// </summary>
    public async Task CheckUriSchemeContent()
    {
        var token = _cancellation.Token;
        try
        {
            // A configuration problem is only logged; the flow still goes on to wait for the
            // browser.
            var configureResult = _vpnService.Configure(Di.Get<IServiceConfigurationManager>().Get<WireGuardVpnConfiguration>());
            if (!configureResult.Successful)
            {
                _logger.LogWarning($"WireGuard configuration problem: {configureResult.VpnErrorEnum}");
            }

            SetStatus(VpnStatusEnum.Authenticating);
            ConnectPhase = Resources.ViewModels.WireGuardVpnViewModel.PhaseWaitingBrowser;

            // The file name is the same on every platform, but the folder differs; on Windows it
            // is the path Path.GetTempPath returns.
            var uriSchemeFile = OperatingSystem.IsWindows()
                ? Path.Combine(Path.GetTempPath(), UriSchemeFileName)
                : Path.Combine("/tmp", UriSchemeFileName);
            // Polls every 500 ms with no time limit. Only the file appearing or a cancellation
            // ends the loop; a cancellation arrives as an OperationCanceledException caught below.
            while (!File.Exists(uriSchemeFile))
            {
                await Task.Delay(UriSchemeCheckInterval, token);
            }

            var data = await File.ReadAllTextAsync(uriSchemeFile, token);
            // Deleted once read, so the next wait does not pick up the same data again.
            File.Delete(uriSchemeFile);

            var content = ReadUriSchemeContent(data, out var error);
            if (content == null)
            {
                // No details are passed, so the info button stays hidden for data errors.
                ShowError(error, null);
                return;
            }

            await Connect(content, token);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Stopped waiting for the VPN connection");
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            // Any other failure shows the generic connect error, with the exception message as the
            // details that can be copied.
            ShowError(Resources.ViewModels.WireGuardVpnViewModel.ErrorConnect, e.Message);
        }
    }

    /// <summary>
    /// Disconnects (or stops waiting) and tells the callback. Later calls get the same task.
    /// </summary>
    public Task DisconnectCommand()
    {
        // If the status is Connected at the moment of the click, the tunnel is disconnected and
        // the callback gets true; for any other status the attempt is canceled and the callback
        // gets false.
        return Disconnect(VpnStatusEnum == VpnStatusEnum.Connected);
    }

    public async Task DisplayErrorInfoCommand()
    {
        // Finds the window bound to this view model; with no desktop lifetime or no clipboard,
        // nothing is copied.
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault(w => w.DataContext == this);
        if (window?.Clipboard != null)
        {
            // Copies the details and the server on separate lines; a null value becomes an empty
            // line.
            await window.Clipboard.SetTextAsync(string.Join(Environment.NewLine, ErrorInfo, ServerUsed));
        }
    }

    /// <summary>
    /// The data is the URL-encoded JSON of a TelrevoFileContent, or of a TelrevoFileErrorContent
    /// when the sign-in failed.
    /// </summary>
    private TelrevoFileContent ReadUriSchemeContent(string data, out string error)
    {
        // Set first, so every failing return reports invalid data unless an error reply supplies
        // its own message.
        error = Resources.ViewModels.WireGuardVpnViewModel.ErrorInvalidData;
        try
        {
            // Trims, decodes percent escapes, then drops leading slashes, so "/%7B...%7D" becomes
            // "{...}" before parsing. JObject.Parse also requires the text to be a JSON object.
            var json = JObject.Parse(Uri.UnescapeDataString(data.Trim()).TrimStart('/'));
            // The same JSON is first tried as an error reply; a null Result means it is not one.
            var errorContent = json.ToObject<TelrevoFileErrorContent>();
            if (errorContent.Result != null && errorContent.HasError())
            {
                // If the error reply has no message of its own, the invalid-data text stays.
                error = errorContent.GetErrorMessage() ?? error;
                return null;
            }

            var content = json.ToObject<TelrevoFileContent>();
            // Needs a user or a session id, plus parameters; without them the method returns null
            // with the invalid-data error.
            if ((string.IsNullOrEmpty(content.User) && string.IsNullOrEmpty(content.SessionId)) || content.Parameters == null)
            {
                return null;
            }

            _logger.LogInformation(content.ToString());
            return content;
        }
        catch (JsonException e)
        {
            _logger.LogWarning("The data received from the browser is not valid JSON: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// The browser has done the sign-in, so the connection takes its parameters from the data
    /// (the Plain flow) and uses the template shipped in the "wireguard" folder.
    /// </summary>
    private async Task Connect(TelrevoFileContent content, CancellationToken token)
    {
        // Takes the first configuration name in default string order, so from b.conf and a.conf it
        // picks a.conf. If there is none, an error is shown.
        var configFileName = _vpnService.GetVpnConfigurations()?.Order().FirstOrDefault();
        if (configFileName == null)
        {
            ShowError(Resources.ViewModels.WireGuardVpnViewModel.ErrorNoConfiguration, null);
            return;
        }

        // Uses the first server the manager returns; an empty list shows an error.
        var server = (await Di.Get<IServerManager>().GetServers()).FirstOrDefault();
        if (server == null)
        {
            ShowError(Resources.ViewModels.WireGuardVpnViewModel.ErrorNoServer, null);
            return;
        }

        // Set before connecting, so error details copied after a failure include the server that
        // was tried.
        ServerUsed = server.Address;
        var profile = new WireGuardVpnSamlConnectionProfile
        {
            VpnFlowEnum = VpnFlowEnum.Plain,
            ConfigFileName = configFileName,
            Parameters = _vpnService.GetConnectionParameters(content.Parameters),
            Server = server
        };
        // A session id takes priority, and the user name is used only when there is none.
        // ReadUriSchemeContent ensures at least one of them is set.
        if (!string.IsNullOrEmpty(content.SessionId))
        {
            profile.SessionId = new SecureString();
            profile.SessionId.From(content.SessionId);
        }
        else
        {
            profile.Username = new SecureString();
            profile.Username.From(content.User);
        }

        // If Disconnect has already canceled, the throw here keeps ConnectAsync from starting.
        // Otherwise the task is stored before Disconnect can read it, so Disconnect waits for it.
        lock (_disconnectLock)
        {
            token.ThrowIfCancellationRequested();
            _connectTask = _vpnService.ConnectAsync(profile);
        }

        var response = await _connectTask;
        // A disconnect that happened during the connect ends this path; Disconnect waits on the
        // same task and takes the tunnel down.
        token.ThrowIfCancellationRequested();
        if (!response.ResponseCommon.Succeeded)
        {
            // An enum name is never empty, so there are always details here and the info button
            // shows; an empty ErrorMessage is left out.
            var details = string.Join(Environment.NewLine, new[] { response.ErrorEnum.ToString(), response.ErrorMessage }.Where(x => !string.IsNullOrEmpty(x)));
            // The service's user message is shown in preference to the generic text.
            ShowError(string.IsNullOrEmpty(response.UserMessage) ? Resources.ViewModels.WireGuardVpnViewModel.ErrorConnect : response.UserMessage, details);
            return;
        }

        VpnInterface = response.Interface;
        VpnDataReceived = response.BytesReceived;
        VpnDataSent = response.BytesSent;
        ServerUsed = response.Server;
        // From here on the button reads Disconnect, and the byte counters come from the connect
        // response until the first poll.
        SetStatus(VpnStatusEnum.Connected);
        ConnectPhase = null;
        ButtonText = Resources.ViewModels.WireGuardVpnViewModel.ButtonDisconnect;

        // The state is read again every 2 s. The loop ends only through a cancellation, which
        // throws, or when the tunnel is lost.
        while (true)
        {
            await Task.Delay(StateCheckInterval, token);
            var state = await _vpnService.GetStateAsync(true);
            token.ThrowIfCancellationRequested();
            if (state.State != VpnManagementServiceStateEnum.Connected)
            {
                _logger.LogWarning($"The WireGuard tunnel is lost. State: {state.State}");
                // The error is shown before the disconnect, so the Error status survives it
                // (Disconnect keeps an Error status), and the callback gets true.
                ShowError(Resources.ViewModels.WireGuardVpnViewModel.ErrorConnectionLost, state.State.ToString());
                await Disconnect(true);
                return;
            }

            VpnDataReceived = state.BytesReceived;
            VpnDataSent = state.BytesSent;
        }
    }

    private Task Disconnect(bool wasConnected)
    {
        lock (_disconnectLock)
        {
            // Canceled first, inside the lock, so the waits and the connection start all see it.
            _cancellation.Cancel();
            // The first caller's wasConnected decides the outcome; later calls get the task that
            // is already running.
            return _disconnectTask ??= Disconnect(wasConnected, _connectTask);
        }
    }

    private async Task Disconnect(bool wasConnected, Task<ConnectVpnResponse> connectTask)
    {
        // Disables the button for the rest of the session.
        CanDisconnect = false;
        if (connectTask != null)
        {
            // An Error status is kept so that its message stays visible.
            if (VpnStatusEnum != VpnStatusEnum.Error)
            {
                SetStatus(wasConnected ? VpnStatusEnum.Disconnecting : VpnStatusEnum.Canceling);
            }

            try
            {
                // A connection still being made is let finish first, then taken down.
                await connectTask;
                await _vpnService.Disconnect(asyncWait: true);
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        if (VpnStatusEnum != VpnStatusEnum.Error)
        {
            SetStatus(VpnStatusEnum.Disconnected);
            VpnInterface = null;
        }

        ConnectPhase = null;
        // Runs once per instance, because only one disconnect task is ever created.
        _disconnectedCallback?.Invoke(wasConnected);
    }

    private void ShowError(string error, string details)
    {
        SetStatus(VpnStatusEnum.Error);
        ConnectPhase = null;
        VpnError = error;
        ErrorInfo = details;
        DisplayErrorInfo = !string.IsNullOrEmpty(details);
        // A left margin of 40 makes room for the info button; without details the text starts at
        // the edge.
        ErrorTextMargin = DisplayErrorInfo ? new Thickness(40, 0, 0, 0) : new Thickness(0);
        ButtonText = Resources.ViewModels.WireGuardVpnViewModel.ButtonClose;
    }

    private void SetStatus(VpnStatusEnum status)
    {
        VpnStatusEnum = status;
        // Authenticating, Connecting, Disconnecting and Canceling all share the Connecting logo.
        var logo = status switch
        {
            VpnStatusEnum.Connected => "Connected",
            VpnStatusEnum.Disconnected => "Disconnected",
            VpnStatusEnum.Error => "Error",
            _ => "Connecting"
        };
        AppLogoStatusSource = string.Format(LogoUriFormat, logo);
    }
}
