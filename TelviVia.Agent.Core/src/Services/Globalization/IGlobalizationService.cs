/*
 * Exposes the current CultureInfo and accepts a callback that receives a CultureInfo, on top of
 * INotificationAwareService.
 */
using System.Globalization;

namespace TelviVia.Agent.Core.Services.Globalization
{
    public interface IGlobalizationService : INotificationAwareService
    {
        CultureInfo CultureInfo { get; }
        void ConfigureCallbacks(Action<CultureInfo> cultureChangedCallback);
    }
}
