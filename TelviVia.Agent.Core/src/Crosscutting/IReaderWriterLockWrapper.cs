/*
 * Acquire and release calls for readers and writers, each acquire bounded by a timeout.
 */
namespace TelviVia.Agent.Core.Crosscutting
{
    public interface IReaderWriterLockWrapper
    {
        void AcquireReaderLock(TimeSpan timeout);
        void ReleaseReaderLock();
        void AcquireWriterLock(TimeSpan timeout);
        void ReleaseWriterLock();
    }
}
