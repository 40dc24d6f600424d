/*
 * Wraps a manual reset event: Set signals it, and WaitOne blocks up to the given time and returns
 * whether it was signalled.
 */
using System;

namespace TelviVia.Agent.Core.Services
{
    public interface IManualResetEvent
    {
        void Set();
        bool WaitOne(TimeSpan time);
    }
}
