using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using TelviVia.Agent.UI.Common.Models;
using static TelviVia.Agent.UI.Common.Common.Constants;

namespace TelviVia.Agent.UI.Common.Converters;

/// <summary>
/// Colours the VPN status text: connected, error and disconnected have their own colour, every
/// transitional state is blue.
/// </summary>
public class VpnStateToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var color = value switch
        {
            VpnStatusEnum.Connected => TextColors.Success,
            VpnStatusEnum.Error => TextColors.Error,
            VpnStatusEnum.Disconnected => TextColors.BasicGrey,
            VpnStatusEnum => TextColors.BasicBlue,
            _ => TextColors.BasicGrey
        };

        return new SolidColorBrush(Color.Parse(color));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
