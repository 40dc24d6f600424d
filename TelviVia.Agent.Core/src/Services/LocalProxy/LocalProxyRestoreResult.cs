/*
 * Lists the outcomes of a local proxy restore, from success cases to error cases.
 */
namespace TelviVia.Agent.Core.Services.LocalProxy
{
    public enum LocalProxyRestoreResult
    {
        NotRestoredButOk,
        RestoredFromBackup,
        IsNotTelreVoProxy,
        CannotBeChecked,
        BackupCouldNotBeRestored,
        UncontrolledError
    }
}
