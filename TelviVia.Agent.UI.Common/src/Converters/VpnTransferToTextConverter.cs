/*
 * Builds the transfer text of the VPN window from three bound values (status, received, sent):
 * Convert checks the status, then ToText scales each integer counter by 1024 until it is below
 * 1024 or reaches TB.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using TelviVia.Agent.UI.Common.Models;
using TelviVia.Agent.UI.Common.Resources.Views;

namespace TelviVia.Agent.UI.Common.Converters;

/// <summary>
/// Values: VPN status, bytes received, bytes sent. The counters are shown only while connected;
/// numbers are written in B/KB/MB/GB, text is shown as it comes.
/// </summary>
public class VpnTransferToTextConverter : IMultiValueConverter
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        // Fewer than three values, or any status other than Connected, shows the placeholder.
        if (values.Count < 3 || values[0] is not VpnStatusEnum.Connected)
        {
            return WireGuardVpnWindow.NotAvailable;
        }

        return string.Format(WireGuardVpnWindow.TransferFormat, ToText(values[1], culture), ToText(values[2], culture));
    }

    private static string ToText(object value, CultureInfo culture)
    {
        if (value is string text)
        {
            return text;
        }

        if (value is not (long or ulong or int or uint))
        {
            return WireGuardVpnWindow.NotAvailable;
        }

        var size = System.Convert.ToDouble(value);
        var unit = 0;
        // Example: 1536 is divided once to 1.5, so unit 1 gives "1.5 KB"; values beyond TB stay in
        // TB.
        while (size >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        // Unscaled bytes are whole numbers; scaled ones keep at most two decimals, in the
        // culture's decimal separator.
        return unit == 0 ? $"{size} {Units[unit]}" : string.Format(culture, "{0:0.##} {1}", size, Units[unit]);
    }
}
