namespace TelviVia.Agent.Core.Models.Payload
{
    /// <summary>
    /// Marks an entry of the pending system updates list: an update or an error entry.
    /// </summary>
    public interface IPendingSystemUpdate
    {
    }
}
