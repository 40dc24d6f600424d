using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.DependencyInjection;

namespace Security.Tests;

/// <summary>
/// Runs the agent as its users do (its executable under a given file name) against the stand-in
/// server, and builds the program's own service registrations for in-process tests.
/// </summary>
public static class AgentHost
{
    public static readonly string BinDirectory = AppContext.BaseDirectory;
    /// <summary>
    /// A new container with the registrations Program.Main makes (other test collections replace
    /// the process-wide one), then those of another platform's block when given.
    /// </summary>
    public static void UseProgramServices(Action<IServiceCollection> platformRegistrations = null)
    {
        Environment.SetEnvironmentVariable("OPENCLOUD_AGENT_ENVIRONMENT", "development");
        Environment.SetEnvironmentVariable("OPENCLOUD_AGENT_EXECUTION_MODE", "soluble");
        DependencyInjector.Init();
        typeof(TelviVia.Agent.Soluble.UI.App).Assembly.GetType("TelviVia.Agent.Soluble.UI.Program")!
            .GetMethod("ConfigureDependencyInjection", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        platformRegistrations?.Invoke(DependencyInjector.ServiceCollection);
        DependencyInjector.Build();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A copy of the agent's executable under the given file name, as it is handed to users.
    /// </summary>
    public static string AgentExecutable(string fileName)
    {
        var path = Path.Combine(BinDirectory, fileName);
        if (!File.Exists(path))
        {
            File.Copy(Path.Combine(BinDirectory, "TelviVia.Agent.Soluble.UI"), path);
        }

        return path;
    }

    /// <summary>
    /// The agent's folder again (hard links) at a path with spaces, its osqueryd not executable, as
    /// an unpacked download is; returns the executable under the given file name there.
    /// </summary>
    public static string AgentExecutableInFolderWithSpaces(string fileName)
    {
        var folder = Directory.CreateTempSubdirectory("agent folder ").FullName;
        Process.Start("cp", new[] { "-al", Path.Combine(BinDirectory, "."), folder })!.WaitForExit();
        var osqueryd = Path.Combine(folder, "osqueryd");
        File.Delete(osqueryd);
        File.Copy(Path.Combine(BinDirectory, "osqueryd"), osqueryd);
        File.SetUnixFileMode(osqueryd, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        var path = Path.Combine(folder, fileName);
        File.Copy(Path.Combine(BinDirectory, "TelviVia.Agent.Soluble.UI"), path);
        return path;
    }

    public static Process Start(string executable, string arguments, IDictionary<string, string> environment = null)
    {
        var info = new ProcessStartInfo(executable, arguments);
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.Environment["OPENCLOUD_AGENT_ENVIRONMENT"] = "development";
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
        {
            info.Environment[key] = value;
        }

        var process = Process.Start(info)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Runs the agent to its end and returns its exit code.
    /// </summary>
    public static int Run(string executable, string arguments, IDictionary<string, string> environment = null, int timeoutSeconds = 120)
    {
        using var process = Start(executable, arguments, environment);
        if (!process.WaitForExit(timeoutSeconds * 1000))
        {
            process.Kill(true);
            throw new TimeoutException($"{executable} {arguments} did not end");
        }

        return process.ExitCode;
    }

    public static bool WaitFor(Func<bool> condition, int timeoutSeconds)
    {
        var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < end)
        {
            if (condition()) return true;
            Thread.Sleep(250);
        }

        return condition();
    }
}

/// <summary>
/// An X display of its own (Xvfb) for the agent's windows, driven with xdotool as a user would.
/// </summary>
public sealed class Desktop : IDisposable
{
    private readonly Process _xvfb;
    public readonly string Display = $":{Random.Shared.Next(100, 60000)}";

    public Desktop()
    {
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $"{Display} -screen 0 1024x768x24") { RedirectStandardError = true })!;
        AgentHost.WaitFor(() => File.Exists($"/tmp/.X11-unix/X{Display.TrimStart(':')}"), 10);
    }

    public Dictionary<string, string> Environment => new() { ["DISPLAY"] = Display };

    /// <summary>
    /// The id of the shown window whose title contains the text, or null.
    /// </summary>
    public string FindWindow(string title)
    {
        var output = XdoTool($"search --onlyvisible --name \"{title}\"");
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
    }

    public string WaitWindow(string title, int timeoutSeconds = 60)
    {
        string window = null;
        AgentHost.WaitFor(() => (window = FindWindow(title)) != null, timeoutSeconds);
        return window;
    }

    /// <summary>
    /// Clicks at a point given from the window's top-left corner.
    /// </summary>
    public void Click(string window, int x, int y) => XdoTool($"mousemove --window {window} {x} {y} click 1");

    private string XdoTool(string arguments)
    {
        var info = new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["DISPLAY"] = Display;
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        _xvfb.Kill();
        _xvfb.WaitForExit();
    }
}

/// <summary>
/// The stand-in server on a free loopback port, with its own data folder.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    public readonly int Port;
    public readonly string DataDirectory = Directory.CreateTempSubdirectory("stub-server").FullName;

    public StubServer(string extraArguments = "", int port = 0)
    {
        Port = port == 0 ? AgentHost.FreePort() : port;
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"{Path.Combine(AgentHost.BinDirectory, "Security.StubServer.dll")} --urls https://127.0.0.1:{Port} --data {DataDirectory} {extraArguments}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        AgentHost.WaitFor(() =>
        {
            try { return client.GetAsync($"https://127.0.0.1:{Port}/status/").Result.IsSuccessStatusCode; }
            catch { return false; }
        }, 60);
    }

    /// <summary>
    /// Server part of a file name: host and port.
    /// </summary>
    public string FileNameServer => $"127.0.0.1-{Port}";

    public List<JObject> Received(string kind) =>
        Directory.GetFiles(DataDirectory, $"*-{kind}.json").Order()
            .Select(f => JObject.Parse(File.ReadAllText(f))).ToList();

    /// <summary>
    /// With --vpn: the browser-link data its gateway hands out, decoded.
    /// </summary>
    public Dictionary<string, string> VpnLinkData() =>
        JObject.Parse(Uri.UnescapeDataString(File.ReadAllText(Path.Combine(DataDirectory, "vpn-link.txt")).Trim()["onnacsoluble:".Length..]))
            .Properties().ToDictionary(p => p.Name, p => (string)p.Value);

    /// <summary>
    /// With --vpn: whether its gateway has seen a handshake from the client.
    /// </summary>
    public bool GatewaySawHandshake()
    {
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var peers = JObject.Parse(client.GetStringAsync($"https://127.0.0.1:{Port}/vpn-peer").Result)["peers"]!;
        return peers.Any(peer => (long)peer["latestHandshake"]! != 0);
    }

    /// <summary>
    /// SIGTERM first, so that with --vpn the gateway takes its interface and namespace down.
    /// </summary>
    public void Dispose()
    {
        if (!_process.HasExited)
        {
            Process.Start("kill", $"-TERM {_process.Id}")!.WaitForExit();
            if (!_process.WaitForExit(15000))
            {
                _process.Kill(true);
            }

            _process.WaitForExit();
        }
    }
}
