using System.Globalization;
using Avalonia.Data.Converters;
using TelviVia.Agent.UI.Common.Resources.Views;

namespace TelviVia.Agent.UI.Common.Converters;

/// <summary>
/// Shows the tunnel interface, or a placeholder while there is none.
/// </summary>
public class VpnInterfaceToTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var text = value?.ToString();
        return string.IsNullOrEmpty(text) ? WireGuardVpnWindow.NotAvailable : text;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
