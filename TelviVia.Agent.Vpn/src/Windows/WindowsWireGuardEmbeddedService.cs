/*
 * Installs, starts, stops and removes WireGuard tunnel services through the Service Control
 * Manager's advapi32 calls, and reads live statistics from a running tunnel. Add first calls Stop
 * to clear any service left under the same name. It then creates a demand-start service, starts
 * it, can mark it for deletion, and waits for Running. The last tunnel name given to Add is the
 * only shared state. Latest, Rx, Tx and ExistInterface use it to find the service or its named
 * pipe, and they answer empty values before any Add. Each property read opens a new pipe
 * connection through GetDevice.
 */
namespace TelviVia.Agent.Vpn.Windows;

using Grpc.Service;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Windows.Tunnel;
using WireGuard;

/// <summary>
/// A tunnel is a Windows service "WireGuardTunnel$&lt;name&gt;" (name = the configuration file's
/// name) that runs this executable as "wireguard /service &lt;conf&gt;"; Program hands that
/// configuration to Run, which runs the tunnel library. Its state is read from the tunnel's
/// named pipe.
/// </summary>
public class WindowsWireGuardEmbeddedService : IWireGuardEmbeddedService
{
    /// <summary>
    /// Prefixed to the tunnel name to form the service name; for example, C:\tunnels\office.conf
    /// gives WireGuardTunnel$office. Add, Stop and ExistInterface must all build the name the same
    /// way, or they would miss each other's service.
    /// </summary>
    private const string ServicePrefix = "WireGuardTunnel$";
    /// <summary>
    /// Upper bound for each wait on a status change in Add and Stop. WaitForStatus throws once it
    /// passes, and the callers catch that and report failure.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(20);
    private readonly ILogger<WindowsWireGuardEmbeddedService> _logger;
    private readonly ITunnelServiceWrapper _tunnelServiceWrapper;
    /// <summary>
    /// Set at the start of Add, before the service is known to start, and never cleared. While it
    /// is null, Rx and Tx give null, ExistInterface gives false and GetDevice skips the pipe.
    /// </summary>
    private string _interfaceName;

    public WindowsWireGuardEmbeddedService(ILogger<WindowsWireGuardEmbeddedService> logger, ITunnelServiceWrapper tunnelServiceWrapper)
    {
        _logger = logger;
        _tunnelServiceWrapper = tunnelServiceWrapper;
    }

    /// <summary>
    /// Has no null check of its own: with no interface, GetDevice leaves the handshake at 0, which
    /// comes back as DateTime.MinValue.
    /// </summary>
    public DateTime Latest => GetDevice().LatestHandshake;

    /// <summary>
    /// Rx and Tx are byte counts summed over all peers and formatted by WireGuardTransfer.ToText.
    /// </summary>
    public string Rx => _interfaceName == null ? null : WireGuardTransfer.ToText(GetDevice().Rx);

    public string Tx => _interfaceName == null ? null : WireGuardTransfer.ToText(GetDevice().Tx);

    /// <summary>
    /// Counts only a service with the exact name that is in the Running state. A stopped or
    /// start-pending service, or an ephemeral one already removed after stopping, counts as absent.
    /// </summary>
    public bool ExistInterface => _interfaceName != null && ServiceController.GetServices()
        .Any(s => s.ServiceName == ServicePrefix + _interfaceName && s.Status == ServiceControllerStatus.Running);

    /// <summary>
    /// Installs and starts the tunnel service; an ephemeral one is removed by Windows once it
    /// stops. Returns when the tunnel runs (it has read the configuration by then).
    /// </summary>
    public ConnectVpnResponse Add(string configFile, bool ephemeral)
    {
        // Starts as failed, so every path through the catch reports failure; only the last step of
        // the try sets it to true.
        var response = ConnectVpnResponse.CreateInstance();
        response.ResponseCommon.Succeeded = false;
        // For example, C:\x\wg0.conf gives wg0. The same name feeds the service name and the pipe
        // name read by GetDevice.
        var name = Path.GetFileNameWithoutExtension(configFile);
        _interfaceName = name;
        // CreateService fails for a name that already exists, so any earlier service of this
        // tunnel is removed first. If that removal does not happen, the CreateService error below
        // reaches the catch.
        Stop(name, true);

        // Null machine and database names open the Service Control Manager of the local machine.
        var scm = OpenSCManager(null, null, ScManagerAllAccess);
        var service = IntPtr.Zero;
        try
        {
            // Both paths are quoted so spaces in them survive; the service process receives
            // wireguard /service and the configuration path as its arguments.
            var command = $"\"{Environment.ProcessPath}\" wireguard /service \"{configFile}\"";
            // Own-process service started on demand. The dependency list, double-null-terminated,
            // makes Windows start Nsi and TcpIp first. A null account name runs the service as
            // LocalSystem.
            service = CreateService(scm, ServicePrefix + name, "WireGuard Tunnel: " + name, ServiceAllAccess,
                ServiceWin32OwnProcess, ServiceDemandStart, ServiceErrorNormal, command, null, IntPtr.Zero, "Nsi\0TcpIp\0\0", null, null);
            // CreateService signals failure with a zero handle. A Win32Exception built with no
            // arguments reads the last Win32 error, which SetLastError = true on the import keeps.
            if (service == IntPtr.Zero)
            {
                throw new Win32Exception();
            }

            // Gives the service an unrestricted per-service SID before it is started.
            var sidInfo = new ServiceSidInfo { ServiceSidType = ServiceSidTypeUnrestricted };
            ChangeServiceConfig2(service, ServiceConfigServiceSidInfo, ref sidInfo);
            // No start arguments are passed, so the service sees only the command line stored
            // above.
            if (!StartService(service, 0, null))
            {
                throw new Win32Exception();
            }

            // DeleteService on a running service only marks it for deletion. Windows removes the
            // service after it stops and its handles are closed, so the tunnel still starts and is
            // waited on below.
            if (ephemeral)
            {
                DeleteService(service);
            }

            using var controller = new ServiceController(ServicePrefix + name);
            // Blocks for up to ServiceTimeout; a service that does not reach Running by then
            // throws here and lands in the catch.
            controller.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            response.Interface = name;
            response.ResponseCommon.Succeeded = true;
        }
        catch (Exception e)
        {
            _logger.LogError($"Cannot start the WireGuard tunnel service for {name}: {e.Message}");
            response.ErrorMessage = e.Message;
        }
        finally
        {
            // Closing the handles also lets Windows remove a service marked for deletion above
            // once it stops.
            CloseServiceHandle(service);
            CloseServiceHandle(scm);
        }

        return response;
    }

    public ConnectVpnResponse Run(string configFile)
    {
        var response = ConnectVpnResponse.CreateInstance();
        // Called inside the service process. Only the wrapper's bool is passed back, with no error
        // message.
        response.ResponseCommon.Succeeded = _tunnelServiceWrapper.Run(configFile);
        return response;
    }

    /// <summary>
    /// Takes the configuration file or the tunnel name; stops the service and removes it. A tunnel
    /// with no service counts as stopped.
    /// </summary>
    public ConnectVpnResponse Stop(string configFile, bool ephemeral)
    {
        var response = ConnectVpnResponse.CreateInstance();
        // A path and a bare name reduce to the same file name without extension, so both are
        // accepted.
        var serviceName = ServicePrefix + Path.GetFileNameWithoutExtension(configFile);
        try
        {
            // Checking the list first lets a missing service count as success; otherwise
            // ServiceController would throw when it reads the status of an unknown name.
            if (ServiceController.GetServices().Any(s => s.ServiceName == serviceName))
            {
                using var controller = new ServiceController(serviceName);
                // Waiting for Stopped before deleting makes the removal take effect at once rather
                // than when the service later stops.
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }

                var scm = OpenSCManager(null, null, ScManagerAllAccess);
                var service = OpenService(scm, serviceName, ServiceAllAccess);
                // An ephemeral service is already marked for deletion and goes once stopped.
                DeleteService(service);
                CloseServiceHandle(service);
                CloseServiceHandle(scm);
            }

            response.ResponseCommon.Succeeded = true;
        }
        catch (Exception e)
        {
            _logger.LogError($"Cannot stop the WireGuard tunnel service {serviceName}: {e.Message}");
            response.ResponseCommon.Succeeded = false;
        }

        return response;
    }

    /// <summary>
    /// Asks the tunnel's named pipe ("get=1") for the peers' latest handshake and byte counts.
    /// </summary>
    private (DateTime LatestHandshake, long Rx, long Tx) GetDevice()
    {
        // These stay 0 when there is no interface or the pipe fails, so callers get
        // DateTime.MinValue and zero counts instead of an exception.
        long latest = 0, rx = 0, tx = 0;
        try
        {
            if (_interfaceName != null)
            {
                // The pipe on the local machine ("."), under the Administrators-protected prefix
                // and named after the tunnel.
                using var pipe = new NamedPipeClientStream(".", @"ProtectedPrefix\Administrators\WireGuard\" + _interfaceName, PipeDirection.InOut);
                // Waits at most 1000 ms for the tunnel's end of the pipe; a timeout throws and is
                // logged as a warning below.
                pipe.Connect(1000);
                // AutoFlush sends the request at once, before the reader blocks waiting for the
                // reply.
                using var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
                using var reader = new StreamReader(pipe);
                // The request ends with a blank line. The reply is key=value lines ended by an
                // empty line, which stops the loop; end of stream also stops it, because ReadLine
                // then returns null.
                writer.Write("get=1\n\n");
                string line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    // Splits at the first '=' only; keys other than the three below are ignored.
                    var keyValue = line.Split('=', 2);
                    switch (keyValue[0])
                    {
                        // The handshake is the newest over all peers, while bytes are summed; for
                        // example, peers with rx_bytes 100 and 250 give Rx 350.
                        case "last_handshake_time_sec": latest = Math.Max(latest, long.Parse(keyValue[1])); break;
                        case "rx_bytes": rx += long.Parse(keyValue[1]); break;
                        case "tx_bytes": tx += long.Parse(keyValue[1]); break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning($"Cannot read the WireGuard tunnel {_interfaceName}: {e.Message}");
        }

        // Seconds since the Unix epoch become a UTC DateTime; 0 means no handshake was seen and
        // maps to MinValue.
        return (latest == 0 ? DateTime.MinValue : DateTimeOffset.FromUnixTimeSeconds(latest).UtcDateTime, rx, tx);
    }

    /// <summary>
    /// Win32 service-control values under their API names, passed unchanged to the advapi32 calls
    /// below.
    /// </summary>
    private const uint ScManagerAllAccess = 0xF003F;
    private const uint ServiceAllAccess = 0xF01FF;
    private const uint ServiceWin32OwnProcess = 0x10;
    private const uint ServiceDemandStart = 3;
    private const uint ServiceErrorNormal = 1;
    private const uint ServiceConfigServiceSidInfo = 5;
    private const uint ServiceSidTypeUnrestricted = 1;

    /// <summary>
    /// Sequential layout matches the native SERVICE_SID_INFO, a single DWORD, so the struct can be
    /// passed by ref to ChangeServiceConfig2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceSidInfo
    {
        public uint ServiceSidType;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);

    /// <summary>
    /// CharSet.Unicode binds these imports to the wide-character API entry points, so .NET strings
    /// are passed as UTF-16.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName, uint access, uint serviceType,
        uint startType, uint errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies,
        string serviceStartName, string password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartService(IntPtr service, uint argumentCount, string[] arguments);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceSidInfo info);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
