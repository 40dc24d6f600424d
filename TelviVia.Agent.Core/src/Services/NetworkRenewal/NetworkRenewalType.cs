namespace TelviVia.Agent.Core.Services.NetworkRenewal
{
    /// <summary>
    /// Base of the network renewal kinds; each kind closes INetworkRenewalService on its own type.
    /// </summary>
    public abstract class NetworkRenewalType
    {
    }
}
