using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TelviVia.Agent.UI.Common.Converters;

/// <summary>
/// Turns an asset URI string (resm: or avares:) into a Bitmap; an empty value gives no image.
/// </summary>
public class BitmapValueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string uri || string.IsNullOrEmpty(uri))
        {
            return null;
        }

        using var stream = AssetLoader.Open(new Uri(uri));
        return new Bitmap(stream);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
