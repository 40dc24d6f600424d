using System.Globalization;
using Avalonia.Data.Converters;
using TelviVia.Agent.UI.Common.Resources.Views;

namespace TelviVia.Agent.UI.Common.Converters;

/// <summary>
/// Values: error details, server used, copy hint. Builds the tooltip of the error info button,
/// one line per value that is present.
/// </summary>
public class VpnServerErrorToTextConverter : IMultiValueConverter
{
    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        var lines = new List<string>();
        if (values.Count > 0 && values[0] is string errorInfo && !string.IsNullOrEmpty(errorInfo))
        {
            lines.Add(errorInfo);
        }

        if (values.Count > 1 && values[1] is string serverUsed && !string.IsNullOrEmpty(serverUsed))
        {
            lines.Add(string.Format(WireGuardVpnWindow.ServerUsedFormat, serverUsed));
        }

        if (values.Count > 2 && values[2] is string copy && !string.IsNullOrEmpty(copy))
        {
            lines.Add(copy);
        }

        return string.Join(Environment.NewLine, lines);
    }
}
