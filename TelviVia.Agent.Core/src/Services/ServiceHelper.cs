/*
 * Builds a path to a file in the folder of the assembly running this code, returning null when
 * that folder cannot be determined.
 */
using System.IO;
using System.Reflection;

namespace TelviVia.Agent.Core.Services;

public static class ServiceHelper
{
    public static string BuildFullPath(string filename)
    {
        var executableFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        return executableFolder == null ?
            null :
            Path.Combine(executableFolder, filename);
    }
}
