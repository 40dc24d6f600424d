using System.Text.RegularExpressions;

namespace TelviVia.Agent.Soluble.Common;

/// <summary>
/// Reads telrevo-agent-soluble_&lt;host&gt;[-&lt;port&gt;]_&lt;tag&gt;[_wg][.exe|.dmg] from a path. A
/// name in another form leaves the file name without server, tag or WireGuard.
/// </summary>
public class FilenameParser
{
    private static readonly Regex FilenameRegex = new(
        @"^telrevo-agent-soluble_(?<host>[^_\s]+?)(-(?<port>\d+))?_(?<tag>[A-Za-z0-9-]+)(?<wg>_wg)?(\.exe|\.dmg)?$",
        RegexOptions.IgnoreCase);

    public void Parse(IFilename filename, string path)
    {
        var match = FilenameRegex.Match(Path.GetFileName(path.Trim()));
        if (!match.Success)
        {
            return;
        }

        filename.ServerIp = match.Groups["port"].Success
            ? $"{match.Groups["host"].Value}:{match.Groups["port"].Value}"
            : match.Groups["host"].Value;
        filename.TelrevoTag = match.Groups["tag"].Value;
        filename.UseWireGuard = match.Groups["wg"].Success;
    }
}
