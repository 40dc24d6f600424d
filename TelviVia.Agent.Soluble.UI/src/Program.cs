/*
 * Starts the agent either as a desktop app or as a single headless gather-and-send run. Main sets
 * the environment and execution-mode variables, registers and builds the service container, and
 * opens the key-value store on every platform except macOS. Short helper launches end early: a URI
 * link hands its payload to a temp file, and on Windows a WireGuard launch runs a tunnel. A launch
 * with no arguments instead kills any other running copies of the agent. Main then makes code page
 * 850 available, takes the server address and tag from the executable or disk image name (falling
 * back to ingestion configuration), and configures the server manager. It finally starts the
 * Avalonia UI or, with --nogui, runs one gather-and-send pass while keeping a trimmed marker log
 * in the temp directory.
 */
using Avalonia;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using TelviVia.Agent.Core;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.DeviceDomainInfo;
using TelviVia.Agent.Core.Services.DnsManager;
using TelviVia.Agent.Core.Services.Globalization;
using TelviVia.Agent.Core.Services.Ingest;
using TelviVia.Agent.Core.Services.LocalProxy;
using TelviVia.Agent.Core.Services.NetworkCharacterization;
using TelviVia.Agent.Core.Services.NetworkRenewal;
using TelviVia.Agent.Core.Services.NetworkScanner;
using TelviVia.Agent.Core.Services.OsQuery;
using TelviVia.Agent.Core.Services.Payload.Commands;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.Requirements;
using TelviVia.Agent.Core.Services.SessionData;
using TelviVia.Agent.Core.Services.SystemUpdates;
using TelviVia.Agent.Core.Services.Tag;
using TelviVia.Agent.Soluble.Common;
using TelviVia.Agent.Scripts;
using TelviVia.Agent.Soluble.UI.ViewModels;
using TelviVia.Agent.Vpn;
using TelviVia.Agent.Vpn.WireGuard;
using TelviVia.Agent.Common.Linux;
using TelviVia.Agent.Common.Windows;
using TelviVia.Agent.Common.Windows.RegistryManager;
using TelviVia.Agent.Vpn.Linux;
using TelviVia.Agent.Vpn.Linux.Tunnel;
using TelviVia.Agent.Vpn.Windows;
using TelviVia.Agent.Vpn.Windows.Tunnel;
using TelviVia.Agent.Common.Osx;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using SystemWrapper.IO;

namespace TelviVia.Agent.Soluble.UI;

/// <summary>
/// Holds only static startup code; ILogger&lt;Program&gt; uses the type purely as a log category.
/// </summary>
internal class Program
{
    public const string SolubleAgentVolumeName = "TelreVoAgentSoluble";
    /// <summary>
    /// The headless run appends START, END_OK and END_KO lines to this file in the user's temp
    /// directory, and trims it once it grows past 200 lines.
    /// </summary>
    private const string NOGUI_LOG_FILE = "Vallara_agent_soluble_silent.log";
    
    /// <summary>
    /// Order matters here: the environment variables are set before the container is built, every
    /// registration happens before Build, and Build happens before any Di.Get call. A Di.Get call
    /// made earlier would have no built container to resolve from.
    /// </summary>
    public static void Main(string[] args)
    {
        //---- Initialize app

        var environment = Environment.GetEnvironmentVariable("OPENCLOUD_AGENT_ENVIRONMENT");
        // An unset or empty value defaults to production, both in the process environment and in
        // the local copy; the local copy later decides whether the macOS disk-image lookup runs.
        if (string.IsNullOrEmpty(environment))
        {
            Environment.SetEnvironmentVariable("OPENCLOUD_AGENT_ENVIRONMENT", "production");
            environment = "production";
        }
        // The execution mode is always forced for this process, whatever the caller set.
        Environment.SetEnvironmentVariable("OPENCLOUD_AGENT_EXECUTION_MODE", "soluble");

        DependencyInjector.Init();
        ConfigureDependencyInjection();

        DependencyInjector.Build();

        // On Windows and Linux the key-value store is started before any other service work; macOS
        // skips it entirely.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            StartKvStore();
        }

        // The executor is resolved once and reused for every chmod and script run below.
        var processExecutor = Di.Get<IProcessExecutor>();
        var logger = Di.Get<ILogger<Program>>();

            var platformManager = Di.Get<IPlatformManager>();

        //---- Manage URI Scheme case

        try 
        {
            // Any argument marks a helper launch, and only a launch with no arguments kills other
            // copies. Arguments that match neither branch below fall through, so normal startup
            // continues without killing anything.
            if (args.Length > 0) 
            {
                var arg = args[0];
                // Example: "onnacsoluble:abc" leaves the payload "abc". Replace removes every
                // occurrence of the prefix, not just the leading one.
                if(arg != null && arg.StartsWith("onnacsoluble:")) 
                {
                    logger.LogInformation("Soluble executed by URI Scheme");
                    var infoFromScheme = arg.Replace("onnacsoluble:", string.Empty);
                    logger.LogDebug($"Received info from URI Scheme: ({infoFromScheme})");

                    // Save info to send to main process
                    if (platformManager.IsLinux() || platformManager.IsMacOs()) 
                    {
                        File.WriteAllText("/tmp/onnacsoluble", infoFromScheme);
                        return;
                    }
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "onnacsoluble"), infoFromScheme);
                    return;
                }

                // Run wireguard tunnel if "wireguard" is passed in args
                if(arg != null && arg.StartsWith("wireguard") && platformManager.IsWindows()) 
                {
                    var configuration = args[2];
                    var result = Di.Get<IWireGuardEmbeddedService>().Run(configuration);
                    // A failed tunnel is only logged; the process ends either way.
                    if(!result.ResponseCommon.Succeeded)
                        logger.LogError("A problem occurred while creating WireGuard tunnel");

                    return;
                }
            }
            else 
            {
                logger.LogInformation("Getting processes info");
                // Matching is by case-sensitive substring on either agent name. The current
                // process is skipped by id, so the copy doing the killing survives.
                var processes = Process.GetProcesses()
                .Where(x => x.ProcessName.Contains("telrevo-agent-soluble") || x.ProcessName.Contains("TelviVia.Agent.Soluble.UI"));

                foreach(var process in processes)
                {
                    logger.LogInformation($"Worker: {process.ProcessName}. SessionId: {process.SessionId}. Id: {process.Id}");
                    if(process.Id != Process.GetCurrentProcess().Id) {
                        logger.LogInformation("Killing worker: " + process.ProcessName);
                        // WaitForExit blocks until the other copy is gone before this one carries
                        // on with startup; Dispose then releases the process handle.
                        process.Kill();
                        process.WaitForExit();
                        process.Dispose();
                    }
                }
            }
        }
        catch (Exception ex) 
        {
            // With no arguments, a failure while listing or killing processes is only logged and
            // startup continues.
            logger.LogException(ex);
            // A link or tunnel launch that failed is still only a helper copy: it ends here too.
            if (args.Length > 0)
            {
                return;
            }
        }


        //---- Manage encoding case
        var isEncodingAvailable = Encoding.GetEncodings().Any(e => e.CodePage == 850);
        // On .NET Core, code page 850 becomes available only after CodePagesEncodingProvider is
        // registered. If registration still fails, the error is logged and startup goes on.
        if (!isEncodingAvailable)
        {
            logger.LogInformation("Encoding 850 not available. Registering...");
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            isEncodingAvailable = Encoding.GetEncodings().Any(e => e.CodePage == 850);
            if (isEncodingAvailable)
            {
                logger.LogInformation("Successfully registered Encoding 850");
            }
            else
            {
                logger.LogError("Failed while registering Encoding 850");
            }
        }
        
        //---- Manage app after update, configure server and package version and release note
        
        var currentLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        
        // On macOS in production this comes from the mounted disk image; everywhere else it is the
        // running executable's full path.
        string solubleFileName;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && environment.Equals("production"))
        {
            // Asks the disk image tool for its mounted images and prints the image path of the
            // last mounted image whose name matches the agent's disk image, so the server details
            // can come from the image name rather than from the app bundle path.
            // The script goes to a new temp file of this user's alone, so no other user can plant
            // or swap it between the write and the run.
            var getFileNameScriptPathOsx = Path.GetTempFileName();
            File.WriteAllText(getFileNameScriptPathOsx, "hdiutil info -plist | awk '/<key>image-path<\\/key>/ {getline; if ($0 ~ /telrevo-agent-soluble.*\\.dmg/) dmg=$0} /<key>mount-point<\\/key>/ {getline; if (dmg) print dmg; dmg=\"\"}' | tail -n1 | sed -E 's|<[^>]+>||g'");
            processExecutor.Execute("chmod", $"+x \"{getFileNameScriptPathOsx}\"");
            // Item2 of the result is taken as the script's printed text. The Replace calls strip
            // any string tags that sed left behind. If no image matches, the script prints
            // nothing.
            solubleFileName = processExecutor.Execute("sh", $"\"{getFileNameScriptPathOsx}\"").Item2.Replace("<string>", "").Replace("</string>","");
            File.Delete(getFileNameScriptPathOsx);
        }
        else
        {
            // On macOS outside production this is the executable's path, not the disk image's.
            solubleFileName = Process.GetCurrentProcess().MainModule.FileName;
        }
        
        logger.LogInformation("File name is " + solubleFileName);
        var fileNameParser = new FilenameParser();
        var solubleFile = Di.Get<IFilename>();
        // The parser fills the scoped IFilename from the file name; TelrevoTag and ServerIp below
        // are read from that same instance.
        fileNameParser.Parse(solubleFile, solubleFileName);
        // A tag given on the command line overrides the one parsed from the file name. The option
        // is matched without regard to case, so "--nogui --TELREVOTAG abc" sets the tag to "abc".
        if (args.Contains("--telrevotag", StringComparer.OrdinalIgnoreCase))
        {
            string? tagValue = null;
            // Only the first --telrevotag counts; the loop stops at the first match whether or not
            // a value follows it.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("--telrevotag", StringComparison.OrdinalIgnoreCase))
                {
                    // A trailing --telrevotag with no value leaves the tag from the file name
                    // unchanged.
                    if (i + 1 >= args.Length)
                    {
                        break;
                    }
                    tagValue = args[i + 1];
                    break;
                }
            }
            if (tagValue != null)
            {
                solubleFile.TelrevoTag = tagValue;
            }
        }

        // The tag is exported for this process only. A null tag removes the variable instead of
        // setting it.
        Environment.SetEnvironmentVariable("TelreVoTag", solubleFile.TelrevoTag, EnvironmentVariableTarget.Process);
        var configurationManager = Di.Get<IServiceConfigurationManager>();
        var serverManager = Di.Get<IServerManager>();

        string ip;
        // Both branches configure the server manager with one address: from the file name when it
        // parses as valid, otherwise from the ingestion configuration.
        if (solubleFile.IsValid())
        {
            ip = solubleFile.ServerIp;
            logger.LogInformation("File name is valid");
            logger.LogInformation("Configuring server " + ip);
            serverManager.ConfigureServers(ip);
        }
        else
        {
            logger.LogInformation("File name is not valid");
            var configuration = configurationManager.Get<IngestionConfiguration>();
            ip = configuration.Ip;
            serverManager.ConfigureServers(ip);
        }

        // Set osquery executable permission in Mac or Linux
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // osqueryd is expected next to the executing assembly. The chmod sets its execute bit;
            // Windows needs no such step.
            var osqueryExecutablePath = Path.Combine(currentLocation, "osqueryd");
            processExecutor.Execute("chmod", $"+x \"{osqueryExecutablePath}\"");
        }

        // The option must be a whole argument, matched without regard to case. The GUI receives
        // all arguments, and StartWithClassicDesktopLifetime blocks until the app shuts down.
        if (!args.Contains("--nogui", StringComparer.OrdinalIgnoreCase))
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        else
        {
            // Once the log holds more than linesToCheck lines, the oldest linesToDelete are
            // dropped. For example, 201 lines leave 151 and 260 leave 210. Trimming happens once
            // per run.
            int linesToDelete = 50;
            int linesToCheck = 200;
            string noguiLogPath = null;
            try
            {
                noguiLogPath = Path.Combine(Path.GetTempPath(), NOGUI_LOG_FILE);
                if (File.Exists(noguiLogPath))
                {
                    var lines = File.ReadAllLines(noguiLogPath);
                    // A new START is appended only when the last line is not already a START. Runs
                    // that die before writing an end marker therefore leave a single START, not a
                    // stack of them.
                    if (lines.Length == 0 || !lines.Last().StartsWith("START"))
                    {
                        File.AppendAllText(noguiLogPath, $"START: {DateTime.UtcNow:yyyy/MM/dd HH:mm:ss}{Environment.NewLine}");
                    }
                }
                else
                {
                    File.AppendAllText(noguiLogPath, $"START: {DateTime.UtcNow:yyyy/MM/dd HH:mm:ss}{Environment.NewLine}");
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            try
            {
                // The path is set again so the trim and the end marker still have one if the first
                // block failed before assigning it.
                noguiLogPath = Path.Combine(Path.GetTempPath(), NOGUI_LOG_FILE);
                if (File.Exists(noguiLogPath))
                {
                    var lines = File.ReadAllLines(noguiLogPath).ToList();
                    if (lines.Count > linesToCheck)
                    {
                        lines = lines.Skip(linesToDelete).ToList();
                        File.WriteAllLines(noguiLogPath, lines);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            // The async pass runs on the thread pool, and Wait blocks Main until it finishes, so
            // the process does not exit mid-send. Exceptions are caught inside, so Wait does not
            // rethrow them.
            Task.Run(async () =>
            {
                bool successfullySentPayload = false;
                try
                {
                    // The view model is a singleton, so this is the same instance the UI would
                    // use.
                    successfullySentPayload = await Di.Get<SolubleViewModel>().GatherAndSend();
                    if (!successfullySentPayload)
                    {
                        logger.LogError("The process of collecting data and sending it to the server has failed.");
                    }
                    else
                    {
                        logger.LogInformation("The process of collecting data and sending it to the server has been executed correctly.");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogException(ex);
                }

                // END_OK is written only when GatherAndSend returned true; a false result or an
                // exception both give END_KO.
                if (!string.IsNullOrEmpty(noguiLogPath))
                {
                    try
                    {
                        if (successfullySentPayload)
                        {
                            File.AppendAllText(noguiLogPath, $"END_OK: {DateTime.UtcNow:yyyy/MM/dd HH:mm:ss}{Environment.NewLine}");
                        }
                        else
                        {
                            File.AppendAllText(noguiLogPath, $"END_KO: {DateTime.UtcNow:yyyy/MM/dd HH:mm:ss}{Environment.NewLine}");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                    }
                }
            }).Wait();
        }

    }

    /// <summary>
    /// Uses App as the application class and lets platform detection choose the windowing backend.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder
            .Configure<App>()
            .UsePlatformDetect();
    }

    /// <summary>
    /// Reads the data-storage file name from the service configuration and turns it into a full
    /// path with ServiceHelper. It then starts the store; a failure is logged as a warning only,
    /// and startup continues without it.
    /// </summary>
    static void StartKvStore()
    {
        var serviceConfiguration = Di.Get<IServiceConfigurationManager>().Get<ServiceConfiguration>();
        var kvStore = Di.Get<IKvStore>();

        var fullDataStorePath = ServiceHelper.BuildFullPath(serviceConfiguration.DataStorage.FileName);

        bool started = kvStore.Start(fullDataStorePath, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), false);

        var logger = Di.Get<ILogger<Program>>();
        if(started)
            logger.LogInformation("KvStore initialized OK");
        else
            logger.LogWarning("KvStore failed to initialize");
    }

    /// <summary>
    /// Every platform block ends with return, so at most one platform's registrations apply. For a
    /// single-service request the container returns the last registration. On Linux and macOS, the
    /// platform's IDeviceDomainInfoManager therefore wins over the Windows one registered earlier.
    /// </summary>
    private static void ConfigureDependencyInjection()
    {
        DependencyInjector.ServiceCollection.AddSingleton<IUiOnServiceConfigurationManager>(
            _ => new UiOnServiceConfigurationManager());
        // Both interfaces resolve to the same configuration manager singleton. Registering the
        // forward before its target works because the factory only runs when the service is
        // requested.
        DependencyInjector.ServiceCollection.AddSingleton<IBaseConfigurationManager>(c =>
            c.GetRequiredService<IServiceConfigurationManager>());
  
        DependencyInjector.ServiceCollection.AddSingleton<IServiceConfigurationManager>(provider =>
            {      
                // The factory runs on first request, and the container keeps this configured
                // instance for later requests.
                var manager = new SolubleConfigurationManager();
                manager.Configure(false);
                return manager;
            }
        );

        // Resolves through the static Di accessor rather than the provider passed in. This works
        // because the factory runs only after Build.
        DependencyInjector.ServiceCollection.AddSingleton(c =>
            Di.Get<IServiceConfigurationManager>().Get<UiConfiguration>() as IUiConfiguration);

        DependencyInjector.ServiceCollection.AddScoped<IInteractiveOsQueryService, InteractiveOsQueryService>();
        DependencyInjector.ServiceCollection.AddTransient<IProcessExecutor, ProcessExecutor>();
        DependencyInjector.ServiceCollection.AddScoped<IIngestionProcessor, SolubleIngestionProcessor>();
        DependencyInjector.ServiceCollection.AddTransient<ITagManager, TagManager>();
        DependencyInjector.ServiceCollection.AddTransient<IDnsWrapper, DnsWrapper>();
        DependencyInjector.ServiceCollection.AddScoped<INetworkHelper, NetworkHelper>();
        DependencyInjector.ServiceCollection.AddScoped<IKvStore, KvStore>();
        DependencyInjector.ServiceCollection.AddSingleton<SolubleViewModel>();
        DependencyInjector.ServiceCollection.AddSingleton<IHttpClientService, HttpClientService>();
        DependencyInjector.ServiceCollection.AddSingleton<IHttpClientServiceWrapper, HttpClientServiceWrapper>();
        DependencyInjector.ServiceCollection.AddScoped<IHttpClientWrapper, HttpClientWrapper>();
        DependencyInjector.ServiceCollection.AddSingleton<IServerManager, ServerManager>();
        DependencyInjector.ServiceCollection.AddScoped<IRouteService, RouteService>();
        DependencyInjector.ServiceCollection.AddSingleton<INetworkCharacterizationService, NetworkCharacterizationService>();
        DependencyInjector.ServiceCollection.AddTransient<ITaskDelayer, TaskDelayer>();
        DependencyInjector.ServiceCollection.AddSingleton<IServiceNotificationManager, ServiceNotificationManager>();
        DependencyInjector.ServiceCollection.AddTransient<IProcess, ProcessWrapper>();
        DependencyInjector.ServiceCollection.AddTransient<IManualResetEvent, ManualResetEventWrapper>();
        DependencyInjector.ServiceCollection.AddScoped<IFilename, Filename>();
        DependencyInjector.ServiceCollection.AddTransient<IRegistryKeyWrapper, RegistryKeyWrapper>();
        DependencyInjector.ServiceCollection.AddSingleton<IReaderWriterLockWrapper, ReaderWriterLockWrapper>();
        DependencyInjector.ServiceCollection.AddSingleton<INetworkScannerService, NetworkScannerService>();
        DependencyInjector.ServiceCollection.AddScoped<IScriptExecutor, ScriptExecutor>();
        DependencyInjector.ServiceCollection.AddTransient<IFileWrap, FileWrap>();

        DependencyInjector.ServiceCollection.AddSingleton<IPlatformManager, PlatformManager>();
        DependencyInjector.ServiceCollection.AddSingleton<IGlobalizationService, GlobalizationService>();
        DependencyInjector.ServiceCollection.AddSingleton<IRequirementsService, RequirementsServiceBase>();
        DependencyInjector.ServiceCollection.AddSingleton<IDeviceDomainInfoManager, WindowsDeviceDomainInfoManager>();

        DependencyInjector.ServiceCollection.AddSingleton<RequestPrivilegesViewModel>();
        
        // The WireGuard VPN services are registered on every platform. The embedded tunnel service
        // is added only in the Windows and Linux blocks below.
        DependencyInjector.ServiceCollection.AddScoped<IVpnService<WireGuardVpnConfiguration, VpnConnectionProfileBase, VpnConfigurationChanged>, WireGuardVpnService>();
        DependencyInjector.ServiceCollection.AddScoped<IVpnManagementService<WireGuardVpnConfiguration, WireGuardVpnConnectionData>, WireGuardManagementService>();
        DependencyInjector.ServiceCollection.AddTransient<IDirectoryWrap, DirectoryWrap>();

        // Every level from Trace upward reaches NLog, whose own configuration decides what is
        // written where.
        DependencyInjector.ServiceCollection.AddLogging(builder =>
        {
            builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
            builder.AddNLog();
        });

        // Windows also gets the registry manager, the tunnel wrapper and network renewal, which
        // the Linux and macOS blocks below do not register. The embedded WireGuard service that
        // Main resolves for a tunnel launch is registered here.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            DependencyInjector.ServiceCollection.AddSingleton<ISystemUpdatesManager, WindowsSystemUpdatesManager>();
            DependencyInjector.ServiceCollection.AddSingleton<IDeviceDomainInfoManager, WindowsDeviceDomainInfoManager>();
            DependencyInjector.ServiceCollection.AddSingleton<IDnsManager, WindowsDnsManager>();
            DependencyInjector.ServiceCollection.AddSingleton<ILocalProxyManager, WindowsLocalProxyManager>();
            DependencyInjector.ServiceCollection.AddTransient<IWindowsRegistryManager, WindowsRegistryManager>();
            DependencyInjector.ServiceCollection.AddSingleton<ISessionDataManager, WindowsSessionDataManager>();
            DependencyInjector.ServiceCollection.AddScoped<IWireGuardEmbeddedService, WindowsWireGuardEmbeddedService>();
            DependencyInjector.ServiceCollection.AddScoped<ITunnelServiceWrapper, TunnelServiceWrapper>();
            DependencyInjector.ServiceCollection.AddSingleton<INetworkRenewalService<NetworkRenewalType>, NetworkRenewalService>();
            return;
        }

        // Linux registers its embedded WireGuard service together with the native library wrapper
        // it uses.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            DependencyInjector.ServiceCollection.AddSingleton<ISystemUpdatesManager, LinuxSystemUpdatesManager>();
            DependencyInjector.ServiceCollection.AddSingleton<IDeviceDomainInfoManager, LinuxDeviceDomainInfoManager>();
            DependencyInjector.ServiceCollection.AddSingleton<IDnsManager, LinuxDnsManager>();
            DependencyInjector.ServiceCollection.AddSingleton<ILocalProxyManager, LinuxLocalProxyManager>();
            DependencyInjector.ServiceCollection.AddSingleton<ISessionDataManager, LinuxSessionDataManager>();
            DependencyInjector.ServiceCollection.AddSingleton<IWireGuardEmbeddedService, LinuxWireGuardEmbeddedService>();
            DependencyInjector.ServiceCollection.AddSingleton<ILinuxWireGuardLibWrapper, LinuxWireGuardLibWrapper>();
            return;
        }

        // macOS registers no embedded WireGuard service, tunnel wrapper or network renewal
        // service.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            DependencyInjector.ServiceCollection.AddSingleton<ISystemUpdatesManager, OSXSystemUpdatesManager>();
            DependencyInjector.ServiceCollection.AddSingleton<IDeviceDomainInfoManager, OsxDeviceDomainInfoManager>();
            DependencyInjector.ServiceCollection.AddSingleton<IDnsManager, OSXDnsManager>();
            DependencyInjector.ServiceCollection.AddSingleton<ILocalProxyManager, OsxLocalProxyManager>();
            DependencyInjector.ServiceCollection.AddSingleton<ISessionDataManager, OSXSessionDataManager>();
            return;
        }
    }
}
