/*
 * Forwards each call to one shared ReaderWriterLock; a timed-out acquire throws
 * ApplicationException, and each release must come from the thread that acquired.
 */
namespace TelviVia.Agent.Core.Crosscutting
{
    public class ReaderWriterLockWrapper : IReaderWriterLockWrapper
    {
        private readonly ReaderWriterLock _lock = new();

        public void AcquireReaderLock(TimeSpan timeout) => _lock.AcquireReaderLock(timeout);
        public void ReleaseReaderLock() => _lock.ReleaseReaderLock();
        public void AcquireWriterLock(TimeSpan timeout) => _lock.AcquireWriterLock(timeout);
        public void ReleaseWriterLock() => _lock.ReleaseWriterLock();
    }
}
