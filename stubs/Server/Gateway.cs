// Part of the stand-in server (not the real server): plays the WireGuard VPN gateway with Debian's
// wireguard-go and wireguard-tools (this kernel has no WireGuard module). The gateway interface
// lives in its own network namespace, joined to this one by a veth pair, so tunnel traffic really
// crosses a link. Link holds the browser-link data the portal would give the client.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

sealed class Gateway
{
    const string Ns = "wgstub", Wg = "wgsrv", HostVeth = "wgstub0", NsVeth = "wgstub1";
    const string HostVethIp = "10.67.0.1", NsVethIp = "10.67.0.2"; // veth /30; the client reaches the gateway at NsVethIp
    const string GatewayIp = "10.66.0.1", ClientIp = "10.66.0.2";
    Process _wireguardGo;

    public string Link { get; private set; }

    public void Start(string dataDir, int port, string user)
    {
        Stop(); // leftovers of an earlier run that was killed
        string serverKey = Run("wg", "genkey").Trim(), clientKey = Run("wg", "genkey").Trim();
        string serverPub = Exec(serverKey, true, "wg", "pubkey").Trim(), clientPub = Exec(clientKey, true, "wg", "pubkey").Trim();

        Run("ip", "netns", "add", Ns);
        Run("ip", "link", "add", HostVeth, "type", "veth", "peer", "name", NsVeth, "netns", Ns);
        Run("ip", "addr", "add", HostVethIp + "/30", "dev", HostVeth);
        Run("ip", "link", "set", HostVeth, "up");
        Run("ip", "-n", Ns, "addr", "add", NsVethIp + "/30", "dev", NsVeth);
        Run("ip", "-n", Ns, "link", "set", NsVeth, "up");
        Run("ip", "-n", Ns, "link", "set", "lo", "up");

        _wireguardGo = Process.Start(new ProcessStartInfo("ip", ["netns", "exec", Ns, "wireguard-go", "-f", Wg]));
        for (var i = 0; i < 50 && !File.Exists($"/var/run/wireguard/{Wg}.sock"); i++) Thread.Sleep(100);
        var conf = Path.Combine(dataDir, Wg + ".conf");
        File.WriteAllText(conf, "");
        File.SetUnixFileMode(conf, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(conf, $"[Interface]\nPrivateKey = {serverKey}\nListenPort = {port}\n\n" +
                                $"[Peer]\nPublicKey = {clientPub}\nAllowedIPs = {ClientIp}/32\n");
        Run("ip", "netns", "exec", Ns, "wg", "setconf", Wg, conf);
        Run("ip", "-n", Ns, "addr", "add", GatewayIp + "/24", "dev", Wg);
        Run("ip", "-n", Ns, "link", "set", Wg, "up");

        var data = new JsonObject
        {
            ["user"] = user,
            ["sessionid"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            ["wireGuardIP"] = ClientIp + "/24",
            ["wireGuardEndpoint"] = $"{NsVethIp}:{port}",
            ["wireGuardAllowedIPs"] = GatewayIp + "/32",
            ["wireGuardVpngwIp"] = GatewayIp,
            ["wireGuardPrivateKey"] = clientKey,
            ["wireGuardServerPublicKey"] = serverPub
        };
        Link = "onnacsoluble:" + Uri.EscapeDataString(data.ToJsonString(new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    /// <summary>What the gateway sees: `wg show` text and, per peer, the dump fields.</summary>
    public JsonObject Peers()
    {
        var peers = new JsonArray();
        foreach (var line in Run("ip", "netns", "exec", Ns, "wg", "show", Wg, "dump").Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            var f = line.Split('\t'); // public-key preshared-key endpoint allowed-ips latest-handshake rx tx keepalive
            peers.Add(new JsonObject
            {
                ["publicKey"] = f[0], ["endpoint"] = f[2], ["allowedIps"] = f[3],
                ["latestHandshake"] = long.Parse(f[4]), ["rxBytes"] = long.Parse(f[5]), ["txBytes"] = long.Parse(f[6])
            });
        }
        return new JsonObject { ["interface"] = Wg, ["show"] = Run("ip", "netns", "exec", Ns, "wg", "show", Wg), ["peers"] = peers };
    }

    public void Stop()
    {
        Exec(null, false, "ip", "-n", Ns, "link", "del", Wg); // wireguard-go exits when its device goes
        if (_wireguardGo != null && !_wireguardGo.WaitForExit(3000)) _wireguardGo.Kill();
        _wireguardGo = null;
        Exec(null, false, "ip", "link", "del", HostVeth);
        Exec(null, false, "ip", "netns", "del", Ns);
    }

    static string Run(params string[] cmd) => Exec(null, true, cmd);

    static string Exec(string stdin, bool check, params string[] cmd)
    {
        var psi = new ProcessStartInfo(cmd[0], cmd.Skip(1))
            { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = stdin != null };
        using var p = Process.Start(psi);
        if (stdin != null) { p.StandardInput.Write(stdin + "\n"); p.StandardInput.Close(); }
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (check && p.ExitCode != 0) throw new InvalidOperationException($"{string.Join(' ', cmd)}: {error.Trim()}");
        return output.Result;
    }
}
