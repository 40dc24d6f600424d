/*
 * Turns a bound VPN status and an optional phase into one status line, using the texts from the
 * WireGuardVpnWindow resources.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using TelviVia.Agent.UI.Common.Models;
using TelviVia.Agent.UI.Common.Resources.Views;

namespace TelviVia.Agent.Soluble.UI.Converters;

/// <summary>
/// Values: VPN status and connect phase. Gives the status text; while authenticating or
/// connecting, the current phase, when there is one, follows it.
/// </summary>
public class VpnStateToTextConverter : IMultiValueConverter
{
    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing first value, or one that is not a status, shows as disconnected.
        if (values.Count == 0 || values[0] is not VpnStatusEnum status)
        {
            return WireGuardVpnWindow.StatusDisconnected;
        }

        // Disconnected and any status not listed fall to the default text.
        var text = status switch
        {
            VpnStatusEnum.Connected => WireGuardVpnWindow.StatusConnected,
            VpnStatusEnum.Error => WireGuardVpnWindow.StatusError,
            VpnStatusEnum.Authenticating => WireGuardVpnWindow.StatusAuthenticating,
            VpnStatusEnum.Connecting => WireGuardVpnWindow.StatusConnecting,
            VpnStatusEnum.Disconnecting => WireGuardVpnWindow.StatusDisconnecting,
            VpnStatusEnum.Canceling => WireGuardVpnWindow.StatusCanceling,
            _ => WireGuardVpnWindow.StatusDisconnected
        };

        // A null or UnsetValue second value counts as no phase; anything else is shown as its
        // ToString text.
        var phase = values.Count > 1 && values[1] != null && values[1] != AvaloniaProperty.UnsetValue ? values[1].ToString() : null;
        // Read as (Authenticating or Connecting) and a phase present. Connecting with the phase
        // "Opening tunnel" is formatted through StatusPhaseFormat together with the status text,
        // while Connected with a phase shows only the status text.
        if (status is VpnStatusEnum.Authenticating or VpnStatusEnum.Connecting && !string.IsNullOrEmpty(phase))
        {
            return string.Format(WireGuardVpnWindow.StatusPhaseFormat, text, phase);
        }

        return text;
    }
}
