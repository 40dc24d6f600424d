namespace TelviVia.Agent.Vpn.WireGuard;

/// <summary>
/// Byte counts as text the way wg shows them: "92 B", "1.50 KiB", "3.25 MiB".
/// </summary>
internal static class WireGuardTransfer
{
    private static readonly string[] Units = { "KiB", "MiB", "GiB", "TiB" };

    public static string ToText(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var size = (double)bytes;
        var unit = -1;
        while (size >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00} {1}", size, Units[unit]);
    }
}
