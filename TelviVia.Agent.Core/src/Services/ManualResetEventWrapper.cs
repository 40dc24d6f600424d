/*
 * Wraps a ManualResetEvent that starts unsignalled, so waits block until Set is called.
 */
using System.Threading;
namespace TelviVia.Agent.Core.Services
{
    public class ManualResetEventWrapper : IManualResetEvent
    {
        private readonly ManualResetEvent _manualResetEvent;

        public ManualResetEventWrapper()
        {
            _manualResetEvent = new ManualResetEvent(false);
        }
        public void Set()
        {
            _manualResetEvent.Set();
        }

        /// <summary>
        /// Returns true once the event is set and false when the time runs out.
        /// </summary>
        public bool WaitOne(TimeSpan time)
        {
            return _manualResetEvent.WaitOne(time);
        }
    }
}
