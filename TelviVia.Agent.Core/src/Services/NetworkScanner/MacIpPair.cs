/*
 * Pairs one MAC address with one IP address as two public string fields. Both fields start as null
 * until assigned.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Services.Payload;
using TelviVia.Agent.Core.Services.Payload.Commands;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace TelviVia.Agent.Core.Services.NetworkScanner;

public struct MacIpPair
{
    public string MacAddress;
    public string IpAddress;
}
