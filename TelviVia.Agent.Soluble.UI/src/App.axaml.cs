/*
 * Runs the agent's startup flow. Initialize reads the first command-line argument, then opens one
 * of three paths: the privileges window, the terms-and-conditions window, or the data-collection
 * window plus its background send. Closing or accepting each window chains to the next window or
 * to AppExit. The windows share _currentMainWindow, which each Open method replaces. With
 * WireGuard enabled, a successful send opens a VPN window, and closing it or disconnecting ends
 * the process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.Globalization;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Scripts;
using TelviVia.Agent.Soluble.Common;
using TelviVia.Agent.Soluble.UI.ViewModels;
using TelviVia.Agent.Soluble.UI.Views;
using TelviVia.Agent.UI.Common.AvaloniaExtensions;
using TelviVia.Agent.UI.Common.Models;
using TelviVia.Agent.UI.Common.ViewModels;
using TelviVia.Agent.UI.Common.Views;

namespace TelviVia.Agent.Soluble.UI;

public class App : Application
{
  private const string AcceptEulaParameterName = "accepteula";
  private const string CdnParameterName = "cdn";
  private const string SolubleDesktopFileName = "telrevoagentsoluble.desktop";
  private const string SolubleDesktopFileDirectory = "/usr/share/applications/";
  /// <summary>
  /// Expands to "/usr/share/applications/telrevoagentsoluble.desktop". RegisterSolubleUriScheme
  /// writes this file and AppExit deletes it.
  /// </summary>
  private const string DesktopFilePath = SolubleDesktopFileDirectory + SolubleDesktopFileName;
  private IProcessExecutor _processExecutor;
  private IScriptExecutor _scriptExecutor;
  private ILogger<App> _logger;
  private IPlatformManager _platformManager;
  private SolubleViewModel _solubleViewModel;
  private WireGuardVpnViewModel _wireGuardVpnViewModel;
  private RequestPrivilegesViewModel _requestPrivilegesViewModel;
  private PolicyViewModelBase _policyViewModelBase;
  /// <summary>
  /// The window treated as main. The Open methods close it and replace it, and the disconnect
  /// callback detaches its Closed handler.
  /// </summary>
  private Window _currentMainWindow;
  private PolicyWindow _policyWindow;
  /// <summary>
  /// Set only by the "cdn" argument. LaunchMainTask deletes this file after a successful send.
  /// </summary>
  private string _scriptFilePath;
  private IFilename _fileParameters;

  /// <summary>
  /// Used by IsAdministrator outside Windows, where a uid of 0 means root.
  /// </summary>
  [DllImport("libc", EntryPoint = "getuid")]
  public static extern uint getuid();

  public override void Initialize()
  {
    AvaloniaXamlLoader.Load(this);
    // Returns before any container lookups, so the designer previewer resolves no services.
    if (Design.IsDesignMode)
    {
      return;
    }

    _logger = Di.Get<ILogger<App>>();
    _processExecutor = Di.Get<IProcessExecutor>();
    _scriptExecutor = Di.Get<IScriptExecutor>();
    _platformManager = Di.Get<IPlatformManager>();
    _solubleViewModel = Di.Get<SolubleViewModel>();
    _wireGuardVpnViewModel = new WireGuardVpnViewModel();
    // Hands the view model the callback that exits the app once the VPN disconnects.
    _wireGuardVpnViewModel.ConfigureCallbacks(WireGuardVpnViewModel_Disconnected);
    _requestPrivilegesViewModel = Di.Get<RequestPrivilegesViewModel>();
    Di.Get<IGlobalizationService>();
    _fileParameters = Di.Get<IFilename>();
    // Only a first argument of "accepteula" clears this.
    var mustAcceptEula = true;

    if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
    {
      // Because of this mode, the app shuts down when its last window closes. The Open methods
      // therefore show the new window before closing the old one.
      desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;

      // Only the first argument is matched. For example, the arguments ["cdn", "/x/run.sh"] set
      // _scriptFilePath and CdnScript to "/x/run.sh".
      if (desktop.Args.Length != 0)
      {
        var parameter = desktop.Args[0];

        if (AcceptEulaParameterName.Equals(parameter))
        {
          mustAcceptEula = false;
        }
        else if (CdnParameterName.Equals(parameter))
        {
          _scriptFilePath = desktop.Args[1];
          _requestPrivilegesViewModel.CdnScript = _scriptFilePath;
        }
      }
    }

    if (_fileParameters.UseWireGuard)
    {
      // Removes a fixed-name file from /tmp on Linux and macOS, and from the system temp path
      // elsewhere.
      if (_platformManager.IsLinux() || _platformManager.IsMacOs())
      {
        File.Delete("/tmp/onnacsoluble");
      }
      else
      {
        File.Delete(Path.Combine(Path.GetTempPath(), "onnacsoluble"));
      }
    }

    // The privilege check is tested before the EULA. The privileges window only exits on close, so
    // WireGuard work never runs unelevated.
    if (_fileParameters.UseWireGuard && !IsAdministrator())
    {
      OpenRequestPrivilegesWindow();
    }
    else if (mustAcceptEula)
    {
      // The terms are fetched over HTTP on a pool thread. ShowTermsAndConditions marshals the
      // window creation back to the UI thread.
      Task.Run(async () => await ShowTermsAndConditions());
    }
    else
    {
      OpenSolubleWindow();
      LaunchMainTask();
    }

    _logger.LogInformation("Initialized soluble agent");
  }

  public static bool IsAdministrator()
  {
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      var identity = WindowsIdentity.GetCurrent();
      var principal = new WindowsPrincipal(identity);
      return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
    else
    {
      return App.getuid() == 0;
    }
  }

  /// <summary>
  /// Asks the first configured server for the terms in the current two-letter UI language and falls
  /// back to local resources. Any exception is logged and no window opens.
  /// </summary>
  private async Task ShowTermsAndConditions()
  {
    try
    {
      var httpClientService = Di.Get<IHttpClientService>();
      var serverManager = Di.Get<IServerManager>();

      _policyViewModelBase = new PolicyViewModelBase();

      var servers = await serverManager.GetServers();

      var (title, text) = (string.Empty, string.Empty);
      if (servers.Count > 0)
      {
        // Dequeue takes only the first server. The other servers are never asked.
        var firstServer = servers.Dequeue();
        _logger.LogInformation("Getting information about terms and conditions");
        (title, text) = await httpClientService.GetTermsAndConditions('s', CultureInfo.CurrentCulture.TwoLetterISOLanguageName, firstServer.Address);
      }
      else
      {
        _logger.LogError("It seems that there are no servers configured.");
      }

      // Both values must be non-empty. A returned title with an empty text still falls back to the
      // local title and text.
      if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(text))
      {
        _policyViewModelBase.TermsAndConditionsTitle = title;
        _policyViewModelBase.TermsAndConditionsText = text;
      }
      else
      {
        _logger.LogWarning("Terms and conditions information not found. Using local default information.");
        _policyViewModelBase.TermsAndConditionsTitle = TelviVia.Agent.UI.Common.Resources.Views.PolicyWindow.TitlePolicy;
        _policyViewModelBase.TermsAndConditionsText = TelviVia.Agent.UI.Common.Resources.Views.PolicyWindow.TextPolicy;
      }

      // Windows must be created on the UI thread, and this method runs on a pool thread.
      await Dispatcher.UIThread.InvokeAsync(() =>
      {
        _policyWindow = new PolicyWindow
        {
          DataContext = _policyViewModelBase
        };

        _policyWindow.Closed += PolicyWindow_Closed;
        _policyViewModelBase.PolicyWindow = _policyWindow;
        OpenPolicyWindow();
      });
    }
    catch (Exception e)
    {
      _logger.LogException(e);
    }
  }

  /// <summary>
  /// Accepting opens the soluble window and starts the send. Closing without accepting exits.
  /// </summary>
  private void PolicyWindow_Closed(object sender, EventArgs e)
  {
    if (_policyViewModelBase.UserAcceptedPolicy)
    {
      OpenSolubleWindow();
      LaunchMainTask();
    }
    else
    {
      AppExit();
    }
  }

  private void RequestPrivilegesWindow_Closed(object sender, EventArgs e)
  {
    AppExit();
  }

  /// <summary>
  /// The blocking Wait keeps AppExit from running until the disconnect attempt ends. Errors are
  /// logged, so the exit still happens.
  /// </summary>
  private void WireGuardVpnWindow_Closed(object sender, EventArgs e)
  {
    Task.Run(async () =>
    {
      try
      {
        // Disconnects unless already disconnected, and the exit waits for it, so closing the
        // window never leaves the tunnel up after exit.
        if (_wireGuardVpnViewModel.VpnStatusEnum != VpnStatusEnum.Disconnected)
        {
          _logger.LogInformation("Disconnecting VPN due to close event");
          await _wireGuardVpnViewModel.DisconnectCommand();
        }
      }
      catch (Exception e)
      {
        _logger.LogException(e);
      }
    }).Wait();

    AppExit();
  }

  /// <summary>
  /// Detaching first stops the shutdown inside AppExit from closing the VPN window into
  /// WireGuardVpnWindow_Closed again.
  /// </summary>
  private void WireGuardVpnViewModel_Disconnected(bool wasConnected)
  {
    _currentMainWindow.Closed -= WireGuardVpnWindow_Closed;
    Dispatcher.UIThread.InvokeAsync(async () =>
    {
      try
      {
        if (wasConnected)
        {
          // Waits three seconds only after a real connection. With wasConnected false, AppExit
          // runs at once.
          await Task.Delay(TimeSpan.FromSeconds(3));
        }

        AppExit();
      }
      catch (Exception e)
      {
        _logger.LogException(e);
      }
    });
  }

  private void SolubleWindow_Closing(object sender, EventArgs e)
  {
    if (sender is SolubleWindow solubleWindow)
    {
      // Detaching makes the handler run at most once per window.
      solubleWindow.Closing -= SolubleWindow_Closing;
    }

    // The VPN window opens while the soluble window is still closing, so under OnLastWindowClose
    // the app keeps running.
    if (_solubleViewModel.SuccessfullySentPayload && _fileParameters.UseWireGuard)
    {
      OpenWireGuardVpnWindow();
      Task.Run(async () =>
      {
        try
        {
          _logger.LogInformation("Initializing task to connect to VPN");
          await _wireGuardVpnViewModel.CheckUriSchemeContent();
        }
        catch (Exception e)
        {
          _logger.LogException(e);
        }
      });
    }
    else
    {
      if (Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
      {
        (Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
      }

      AppExit();
    }
  }

  private void OpenPolicyWindow()
  {
    _logger.LogInformation("UserAction: Opening Terms and Conditions window");
    var mainWindow = (Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    // Falls back to the policy window when the lifetime has no main window.
    mainWindow ??= _policyWindow;

    _currentMainWindow?.Close();
    _currentMainWindow = mainWindow;
    ShowMainWindow(mainWindow);
  }

  private void OpenRequestPrivilegesWindow()
  {
    _logger.LogInformation("UserAction: Opening Soluble window");
    var newRequestPrivilegesWindow = new RequestPrivilegesWindow
    {
      DataContext = _requestPrivilegesViewModel
    };

    var requestPrivilegesWindow = (Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow ?? newRequestPrivilegesWindow;

    _requestPrivilegesViewModel.RequestPrivilegesWindow = newRequestPrivilegesWindow;
    newRequestPrivilegesWindow.Closed += RequestPrivilegesWindow_Closed;
    ShowMainWindow(requestPrivilegesWindow);
    _currentMainWindow?.Close();
    _currentMainWindow = requestPrivilegesWindow;
  }

  private void OpenSolubleWindow()
  {
    _logger.LogInformation("UserAction: Opening Soluble window");
    if (_fileParameters.UseWireGuard)
    {
      Task.Run(async () => await RegisterSolubleUriScheme());
    }

    var newSolubleWindow = new SolubleWindow
    {
      DataContext = _solubleViewModel
    };

    // The view model and the Closing handler are bound to the new window, even when the lifetime's
    // existing main window is the one shown.
    var solubleWindow = (Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow ?? newSolubleWindow;

    _solubleViewModel.SolubleWindow = newSolubleWindow;
    newSolubleWindow.Closing += SolubleWindow_Closing;
    ShowMainWindow(solubleWindow);
    _currentMainWindow?.Close();
    _currentMainWindow = solubleWindow;
  }

  /// <summary>
  /// Registers the agent as the Linux handler for the "onnacsoluble" URI scheme. Writing under
  /// /usr/share/applications needs root. This path is reached only with UseWireGuard, which
  /// Initialize lets through only when IsAdministrator is true.
  /// </summary>
  private async Task RegisterSolubleUriScheme()
  {
    if (!_platformManager.IsLinux())
    {
      return;
    }

    var appImagePath = Process.GetCurrentProcess().MainModule.FileName;
    // The verbatim string needs a literal quote. Exec becomes sh -c
    // "DOTNET_BUNDLE_EXTRACT_BASE_DIR=... <exe> %u", and %u receives the opened URI.
    var doubleQuote = "\"";

    var fileContent =
      $@"
[Desktop Entry]
Type=Application
Name=TelreVo Agent Soluble
Exec=sh -c {doubleQuote}DOTNET_BUNDLE_EXTRACT_BASE_DIR=/tmp/dotnet_bundle_extract_uri {appImagePath} %u{doubleQuote}
StartupNotify=false
MimeType=x-scheme-handler/onnacsoluble;
";
    await File.WriteAllTextAsync(DesktopFilePath, fileContent);

    // The user name comes from the first line of who, and xdg-mime runs as that user. The doubled
    // braces produce awk's literal braces inside the interpolated string.
    var result = await _scriptExecutor.Execute(new ScriptExecutorInput()
    {
      Impersonate = false,
      Script = $"su $(who | awk '{{print $1}}' | head -n 1) -c \"xdg-mime default {SolubleDesktopFileName} x-scheme-handler/onnacsoluble\"",
      Key = nameof(RegisterSolubleUriScheme),
      ScriptType = ScriptType.Bash
    });

    if (!result.Result)
    {
      _logger.LogError("Unable to associate uri scheme to agent soluble");
      return;
    }

    // Refreshes the desktop database for that directory, with a five-second limit.
    var (exitCode, _, _, _) = _processExecutor.Execute("update-desktop-database", SolubleDesktopFileDirectory, true, TimeSpan.FromSeconds(5));
    if (exitCode != 0)
    {
      _logger.LogError("Unable to update desktop database");
    }
  }

  /// <summary>
  /// The previous window is not closed here, because the only caller is the soluble window's own
  /// Closing handler.
  /// </summary>
  private void OpenWireGuardVpnWindow()
  {
    _logger.LogInformation("UserAction: Opening WireGuardVpn window");

    var newMainWindow = new WireGuardVpnWindow
    {
      DataContext = _wireGuardVpnViewModel
    };

    var mainWindow = (Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow ?? newMainWindow;

    mainWindow.Closed += WireGuardVpnWindow_Closed;
    _currentMainWindow = mainWindow;
    ShowMainWindow(mainWindow);
  }

  private static void ShowMainWindow(Window mainWindow)
  {
    mainWindow.Show();
    mainWindow.WindowState = WindowState.Normal;
    mainWindow.BringIntoView();
    mainWindow.ActivateWorkaround();
    mainWindow.Focus();

    //Force the view to render: Width change
    mainWindow.Width += 0.1;
    mainWindow.Width -= 0.1;
  }

  /// <summary>
  /// Runs the collection and send off the UI thread. The launching script is deleted only after
  /// GatherAndSend returns true.
  /// </summary>
  private void LaunchMainTask()
  {
    Task.Run(async () =>
    {
      try
      {
        var result = await _solubleViewModel.GatherAndSend();

        if (!result)
        {
          _logger.LogError("The process of collecting data and sending it to the server has failed.");
          return;
        }

        if (!string.IsNullOrEmpty(_scriptFilePath))
        {
          if (File.Exists(_scriptFilePath))
          {
            _logger.LogInformation("Deleting the script that launched the soluble agent.");
            File.Delete(_scriptFilePath);
          }
          else
          {
            _logger.LogError("The script that launched the soluble cannot be deleted because it does not exist. Path: " + _scriptFilePath);
          }
        }
      }
      catch (Exception e)
      {
        _logger.LogException(e);
      }
    });
  }

  private void AppExit()
  {
    if (_platformManager.IsMacOs())
    {
      // The eject script sleeps 5 seconds so this process can exit before the disk image is
      // unmounted; nohup keeps it running afterwards. It is a new temp file of this user's alone,
      // so no other user can plant or swap it.
      var unmountDiskScriptPathOsx = Path.GetTempFileName();
      File.WriteAllText(unmountDiskScriptPathOsx, "sleep 5\nhdiutil eject /Volumes/TelreVoAgentSoluble\nhdiutil eject /Volumes/FastTelreVoAgentSoluble");
      // With waitForExit false, AppExit skips the script's five-second sleep and shuts down right
      // away.
      _processExecutor.Execute("nohup", $"sh \"{unmountDiskScriptPathOsx}\"", waitForExit: false);
    }
    else if (_platformManager.IsLinux() && IsAdministrator() && File.Exists(DesktopFilePath))
    {
      // Removes the desktop entry that RegisterSolubleUriScheme wrote. Deleting from
      // /usr/share/applications requires the administrator check.
      File.Delete(DesktopFilePath);
    }

    if (Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
    {
      (Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
  }
}
