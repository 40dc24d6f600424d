using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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
    private static readonly object ServicesLock = new();
    private static bool _servicesBuilt;

    /// <summary>
    /// The registrations Program.Main makes, built once for the whole test run.
    /// </summary>
    public static void UseProgramServices()
    {
        lock (ServicesLock)
        {
            if (_servicesBuilt) return;
            Environment.SetEnvironmentVariable("OPENCLOUD_AGENT_ENVIRONMENT", "development");
            Environment.SetEnvironmentVariable("OPENCLOUD_AGENT_EXECUTION_MODE", "soluble");
            DependencyInjector.Init();
            typeof(TelviVia.Agent.Soluble.UI.App).Assembly.GetType("TelviVia.Agent.Soluble.UI.Program")!
                .GetMethod("ConfigureDependencyInjection", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            DependencyInjector.Build();
            _servicesBuilt = true;
        }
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

    public static Process Start(string executable, string arguments, IDictionary<string, string> environment = null, bool display = false)
    {
        var info = display
            ? new ProcessStartInfo("xvfb-run", $"-a {executable} {arguments}")
            : new ProcessStartInfo(executable, arguments);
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
/// The stand-in server on a free loopback port, with its own data folder.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    public readonly int Port = AgentHost.FreePort();
    public readonly string DataDirectory = Directory.CreateTempSubdirectory("stub-server").FullName;

    public StubServer(string extraArguments = "")
    {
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

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
    }
}
