/*
 * Watches Windows Security Center changes through native Wscapi.dll functions and passes each
 * change to the base class callback as an empty event-args object. Stop unregisters using the
 * handle held in _phCallbackRegistration and will not run while that handle is still IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TelviVia.Agent.Core.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Monitors.Base;

namespace TelviVia.Agent.Core.Monitors.WindowsSecurityCenter
{
    public class WindowsSecurityCenterMonitor : CallbackSystemMonitorBase<WindowsSecurityCenterNotificationEventArgs>
    {
        private readonly ILogger<WindowsSecurityCenterMonitor> _logger = Di.Get<ILogger<WindowsSecurityCenterMonitor>>();
        /// <summary>
        /// Stays IntPtr.Zero until a registration handle is stored; Stop treats zero as nothing
        /// registered.
        /// </summary>
        private IntPtr _phCallbackRegistration = IntPtr.Zero;

        public WindowsSecurityCenterMonitor(Action<WindowsSecurityCenterNotificationEventArgs> callback) : base(callback)
        {
        }

        [DllImport("Wscapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int WscRegisterForChanges(IntPtr reserved, ref IntPtr phCallbackRegistration,
            ThreadStart lpCallbackAddress, IntPtr context);

        [DllImport("Wscapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int WscUnRegisterChanges(IntPtr hCallbackRegistration);

        public override Task<bool> Stop()
        {
            if (_phCallbackRegistration == IntPtr.Zero)
            {
                _logger.LogError("Callback not configured");
                return Task.FromResult(false);
            }
            
            // An HRESULT of 0 is S_OK, so only that value reports success; any other code yields
            // false.
            var hresult = WscUnRegisterChanges(_phCallbackRegistration);
            _logger.LogDebug($"hresult = {hresult}");

            return Task.FromResult(hresult == 0);
        }

        private void SecurityCenterChangedCallback()
        {
            _logger.LogTrace("WscRegisterForChanges called");
            // The event args carry no data about what changed; a null Callback is skipped.
            Callback?.Invoke(new WindowsSecurityCenterNotificationEventArgs());
        }
    }
}
