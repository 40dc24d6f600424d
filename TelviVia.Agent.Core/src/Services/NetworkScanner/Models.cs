/*
 * Data model for a network scan: a ScannerRequest lists the networks to scan, and each
 * ScannerNetwork holds its addresses, netmask, port lists and the hosts found on it. Each
 * ScannerNetworkAddress holds a host's probe records, open ports, hostname and tags. Json.NET
 * attributes keep IPAddress values out of the JSON and expose them as read-only strings under
 * upper-case keys, and they also keep out the port lists, the banner search, the MAC address and
 * the raw probe records. Requests compare network by network in list order, and networks compare
 * by address on the network, netmask and the three port arrays.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace TelviVia.Agent.Core.Services.NetworkScanner
{
    /// <summary>
    /// Represent a package that is sent over the network.
    /// </summary>
    public class PortPackage
    {
        /// <summary>
        /// Result of probing the port; ScannerNetworkAddress.ToString reports only entries whose
        /// status is Open.
        /// </summary>
        public PortPackageStatus Status { get; set; }
        public UInt16 SourcePort { get; set; }

        /// <summary> Scanned port (responding or not). </summary>
        public UInt16 DestinationPort { get; set; }
    }

    /// <summary>
    /// Two requests are equal only when they hold equal networks at the same positions, so the same
    /// networks in another order compare unequal.
    /// </summary>
    public class ScannerRequest : IEquatable<ScannerRequest>
    {
        public List<ScannerNetwork> NetworksToScan { get; set; } = new List<ScannerNetwork>();

        public override string ToString()
        {
            string description = NetworksToScan.Aggregate(string.Empty, (current, scannerNetwork) => current + $" {scannerNetwork.BroadcastAddress}({scannerNetwork.AddressOnNetwork}) |");
            description = description.TrimEnd('|');
            return description;
        }

        public bool Equals(ScannerRequest other)
        {
            // When other is null its count reads as null, so a non-null list against a null other
            // ends here as unequal.
            if (NetworksToScan?.Count != other?.NetworksToScan.Count)
            {
                return false;
            }
            // Either side can be null here only when both counts were null, and that case is
            // treated as equal.
            if (NetworksToScan == null || other == null)
            {
                return true;
            }
            for (int i = 0; i < NetworksToScan.Count; i++)
            {
                if (!NetworksToScan[i].Equals(other.NetworksToScan[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Equality ignores IpAddress, BroadcastAddress, BannerSearch and the discovered hosts, so
    /// networks with different scan results can still compare equal.
    /// </summary>
    public class ScannerNetwork : IEquatable<ScannerNetwork>
    {
        [JsonIgnore]
        public IPAddress IpAddress { get; set; }

        [JsonIgnore]
        public IPAddress BroadcastAddress { get; set; }

        [JsonIgnore]
        public IPAddress AddressOnNetwork { get; set; }

        /// <summary>
        /// Serialized as BROADCAST_ADDRESS; it is null when BroadcastAddress is unset, because the
        /// getter uses ?. .
        /// </summary>
        [JsonProperty("BROADCAST_ADDRESS")]
        public string BroadcastAddressString => BroadcastAddress?.ToString();

        [JsonIgnore]
        public IPAddress Netmask { get; set; }

        [JsonProperty("NETMASK")]
        public string NetmaskString => Netmask.ToString();

        [JsonIgnore]
        public int[] Ports { get; set; }

        [JsonIgnore]
        public int[] HttpPorts { get; set; }

        [JsonIgnore]
        public int[] HttpsPorts { get; set; }

        [JsonIgnore]
        public JObject BannerSearch { get; set; }

        /// <summary>
        /// The only list that reaches the JSON, under NETWORK_ADDRESSES; it starts empty rather
        /// than null.
        /// </summary>
        [JsonProperty("NETWORK_ADDRESSES")]
        public List<ScannerNetworkAddress> ActiveNetworkAddresses { get; set; } = new List<ScannerNetworkAddress>();

        public bool Equals(ScannerNetwork other)
        {
            if (other == null)
            {
                return false;
            }

            if (!AddressOnNetwork.Equals(other.AddressOnNetwork) || !Netmask.Equals(other.Netmask))
            {
                return false;
            }

            // A missing array differs from any array, so the loops below only run over arrays of
            // the same length on both sides.
            if (Ports?.Length != other.Ports?.Length)
            {
                return false;
            }
            if (HttpPorts?.Length != other.HttpPorts?.Length)
            {
                return false;
            }
            if (HttpsPorts?.Length != other.HttpsPorts?.Length)
            {
                return false;
            }

            // Ports are compared index by index, so the same ports in a different order make the
            // networks unequal.
            for (int i = 0; i < Ports?.Length; i++)
            {
                if (!Ports[i].Equals(other.Ports[i]))
                {
                    return false;
                }
            }
            for (int i = 0; i < HttpPorts?.Length; i++)
            {
                if (!HttpPorts[i].Equals(other.HttpPorts[i]))
                {
                    return false;
                }
            }
            for (int i = 0; i < HttpsPorts?.Length; i++)
            {
                if (!HttpsPorts[i].Equals(other.HttpsPorts[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Serialized as IP_ADDRESS, OPEN_PORTS, HOSTNAME and TAGS, while MacAddress and CheckedPorts
    /// stay out of the JSON.
    /// </summary>
    public class ScannerNetworkAddress
    {
        [JsonIgnore]
        public IPAddress IpAddress { get; set; }

        [JsonProperty("IP_ADDRESS")]
        public string IpAddressString => IpAddress.ToString();

        [JsonIgnore]
        public string MacAddress { get; set; }

        [JsonIgnore]
        public IList<PortPackage> CheckedPorts { get; set; }

        [JsonProperty("OPEN_PORTS")]
        public OpenPorts OpenPorts { get; set; } = new OpenPorts();

        [JsonProperty("HOSTNAME")]
        public string Hostname { get; set; }

        [JsonProperty("TAGS")]
        public List<string> Tags { get; set; } = new List<string>();

        public override string ToString()
        {
            // Keeps only Open probes and joins their destination ports; e.g. open probes on 22 and
            // 443 give "OpenPorts (22,443)".
            string[] openPorts = CheckedPorts.Where(x => x.Status == PortPackageStatus.Open).Select(x => x.DestinationPort.ToString()).ToArray();
            return $"OpenPorts ({string.Join(",", openPorts)})";
        }
    }

    /// <summary>
    /// Open ports split by protocol under the TCP and UDP keys; both lists start empty.
    /// </summary>
    public class OpenPorts
    {
        [JsonProperty("TCP")]
        public IList<ushort> Tcp { get; set; } = new List<ushort>();

        [JsonProperty("UDP")]
        public IList<ushort> Udp { get; set; } = new List<ushort>();
    }
}
