/*
 * Empty event args signalling that a Security Center change occurred.
 */
using System;

namespace TelviVia.Agent.Core.Monitors.WindowsSecurityCenter
{
    public class WindowsSecurityCenterNotificationEventArgs : EventArgs
    {
    }
}   
