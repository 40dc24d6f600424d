namespace TelviVia.Agent.Core.Services.NetworkRenewal;

/// <summary>
/// The suspension network renewal type class.
/// </summary>
public class SuspensionNetworkRenewalType : NetworkRenewalType
{
}
