using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelviVia.Agent.Core.Crosscutting
{
    public static class JsonHelper
    {
        /// <summary>
        /// Deep copy through a JSON round trip.
        /// </summary>
        public static T Clone<T>(this T source) =>
            source == null ? default : (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(source), source.GetType());

        public static bool IsValidJson(this string content)
        {
            try
            {
                JToken.Parse(content);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }

    public static class VersionHelper
    {
        /// <summary>
        /// File version of the running program.
        /// </summary>
        public static string GetFileVersion()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? assembly.GetName().Version?.ToString();
        }
    }

    public static class CryptographyHelper
    {
        /// <summary>
        /// Random integer from min (inclusive) to max (exclusive).
        /// </summary>
        public static int GetRandomInt(int min, int max) => RandomNumberGenerator.GetInt32(min, max);
    }

    /// <summary>
    /// Product values of the running program, read from its assembly attributes.
    /// </summary>
    public static class ProductHelper
    {
        private static Assembly Program => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        public static string GetProductName() =>
            Program.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Program.GetName().Name;

        public static string GetUiName() => GetMetadata("UiName") ?? GetProductName();

        public static string GetCustomCountryCode() => GetMetadata("CustomCountryCode");

        private static string GetMetadata(string key) =>
            Program.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
    }

    public static class HostHelper
    {
        /// <summary>
        /// Normalizes a comma separated server list: entries trimmed, empty ones dropped.
        /// </summary>
        public static string GetHostNames(string servers) =>
            string.Join(",", servers.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
    }

    public static class PingHelper
    {
        /// <summary>
        /// True when any of the given number of pings to the host (a port is ignored) is answered.
        /// </summary>
        public static async Task<bool> PingEndpointAsync(string endpoint, int attempts)
        {
            var host = endpoint.Split(':')[0];
            using var ping = new Ping();
            for (var i = 0; i < attempts; i++)
            {
                try
                {
                    if ((await ping.SendPingAsync(host, 1000)).Status == IPStatus.Success)
                    {
                        return true;
                    }
                }
                catch (PingException)
                {
                }
            }

            return false;
        }
    }

    public static class IpAddressHelper
    {
        /// <summary>
        /// True when the IPv4 address lies in the CIDR range (a bare address is a /32).
        /// </summary>
        public static bool IsIpInRange(string ip, string cidr)
        {
            var parts = cidr.Trim().Split('/');
            if (!IPAddress.TryParse(ip.Trim(), out var address) || !IPAddress.TryParse(parts[0], out var network))
            {
                return false;
            }

            var prefix = parts.Length > 1 ? int.Parse(parts[1]) : 32;
            var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            return (ToUInt(address) & mask) == (ToUInt(network) & mask);
        }

        private static uint ToUInt(IPAddress address)
        {
            var bytes = address.MapToIPv4().GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }
    }

    public static class FileHelper
    {
        /// <summary>
        /// Compares two file contents, whatever their line endings.
        /// </summary>
        public static bool FileContentsAreEquals(string first, string second) =>
            string.Equals(first?.ReplaceLineEndings(), second?.ReplaceLineEndings(), StringComparison.Ordinal);
    }
}
