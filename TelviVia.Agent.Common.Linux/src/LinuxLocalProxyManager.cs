/*
 * Reads and writes the GNOME system proxy settings of the user logged in on the machine. The user
 * is taken from `who`, and each gsettings key is read or written in its own `su <user> -c` call
 * through IProcessExecutor. GetLocalProxySetup builds the wanted state from
 * LocalProxyConfiguration, GetCurrentLocalProxySetup parses the present state, and
 * SetLocalProxySetup applies a state after checking that no value holds characters that would
 * break the shell quoting. The nested LinuxLocalProxySetup and LinuxLocalProxyData classes hold
 * the state, convert between gsettings text and plain values, and compare states field by field.
 */
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.LocalProxy;
using SystemWrapper.IO;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TelviVia.Agent.Common.Linux
{
    public class LinuxLocalProxyManager : LocalProxyManagerBase
    {
        private readonly ILogger<LinuxLocalProxyManager> _logger;
        private readonly IProcessExecutor _processExecutor;
        private readonly TimeSpan _processExecutorTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Characters rejected by IsShellSafe: they could close or escape the quotes around the `su
        /// -c` command strings, or expand inside the double-quoted command.
        /// </summary>
        private static readonly char[] UnsafeShellCharacters = { '\'', '"', '\\', '`', '$' };

        public LinuxLocalProxyManager(
            ILogger<LinuxLocalProxyManager> logger,
            IServiceConfigurationManager serviceConfigurationManager,
            IServerManager serverManager,
            IProcessExecutor processExecutor,
            IFileWrap fileWrap, 
            IHttpClientWrapper httpClientWrapper) 
            : base(logger, serviceConfigurationManager, serverManager, fileWrap, httpClientWrapper)
        {
            _logger = logger;
            _processExecutor = processExecutor;
            // The backup file sits next to the executing assembly; if the directory cannot be
            // resolved, the path stays null and no file name is appended.
            LocalProxyBackupFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (LocalProxyBackupFilePath != null) LocalProxyBackupFilePath = Path.Combine(LocalProxyBackupFilePath, LocalProxyBackupFileName);
        }

        /// <summary>
        /// Null passes, so an unset IgnoreHosts or host does not block a setup.
        /// </summary>
        private static bool IsShellSafe(string value)
        {
            return value == null || value.IndexOfAny(UnsafeShellCharacters) < 0;
        }

        /// <summary>
        /// The server argument is not read. HTTP and HTTPS both point at the same configured local
        /// IP and port, and LocalProxyExceptions is stored as the semicolon-separated text that
        /// GetIgnoreHostsToLinux later splits.
        /// </summary>
        protected override ILocalProxySetup GetLocalProxySetup(Server server)
        {
            var localProxySet = new LinuxLocalProxySetup();

            localProxySet.Mode = "manual";
            localProxySet.UseSameProxy = true;
            localProxySet.SetIgnoreHostsFromServer(LocalProxyConfiguration.LocalProxyExceptions);

            localProxySet.HttpProxy.Host = LocalProxyConfiguration.LocalProxyIp;
            localProxySet.HttpProxy.Port = (uint)LocalProxyConfiguration.LocalProxyPort;
            localProxySet.HttpsProxy.Host = LocalProxyConfiguration.LocalProxyIp;
            localProxySet.HttpsProxy.Port = (uint)LocalProxyConfiguration.LocalProxyPort;

            return localProxySet;
        }

        /// <summary>
        /// Returns null when no user is found, the name holds a rejected character, or anything
        /// throws. Each of the seven keys is applied only when its command wrote nothing to Error;
        /// keys that fail keep the defaults (mode "none", use-same-proxy true, no hosts, port 0).
        /// </summary>
        protected override ILocalProxySetup GetCurrentLocalProxySetup()
        {
            try
            {
                var user = GetLoggedUserName();

                if (user == string.Empty || !IsShellSafe(user))
                {
                    return null;
                }

                var localProxySet = new LinuxLocalProxySetup();

                var response = _processExecutor.Execute("su", $"{user} -c \"gsettings get org.gnome.system.proxy ignore-hosts\"",
                    true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    localProxySet.SetIgnoreHostsFromLinux(response.Output);
                }

                response = _processExecutor.Execute("su", $"{user} -c \"gsettings get org.gnome.system.proxy mode\"",
                    true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    localProxySet.SetMode(response.Output);
                }

                response = _processExecutor.Execute("su", $"{user} -c \"gsettings get org.gnome.system.proxy use-same-proxy\"",
                    true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    localProxySet.SetUseSameProxy(response.Output);
                }

                response = _processExecutor.Execute("su", $"{user} -c \"gsettings get org.gnome.system.proxy.http host\"",
                    true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    localProxySet.HttpProxy.SetHost(response.Output);
                }

                response = _processExecutor.Execute("su", $"{user} -c \"gsettings get org.gnome.system.proxy.http port\"",
                    true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    localProxySet.HttpProxy.SetPort(response.Output);
                }

                response = _processExecutor.Execute("su", $"{user} -c \"gsettings get org.gnome.system.proxy.https host\"",
                    true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    localProxySet.HttpsProxy.SetHost(response.Output);
                }

                response = _processExecutor.Execute("su", $"{user} -c \"gsettings get org.gnome.system.proxy.https port\"",
                    true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    localProxySet.HttpsProxy.SetPort(response.Output);
                }

                return localProxySet;
            }
            catch (Exception e)
            {
                _logger.LogExceptionAsError(e);
            }
            return null;
        }

        /// <summary>
        /// Uses the text before the first space on the first `who` line; e.g. "user1 :0 ..." gives
        /// "user1". Empty output also gives an empty string, since splitting "" yields one empty
        /// element. Output on Error, or an exception, gives string.Empty, which callers treat as no
        /// user.
        /// </summary>
        protected override string GetLoggedUserName()
        {
            try
            {
                var execRes = _processExecutor.Execute("who", string.Empty, true, _processExecutorTimeout);
                if (execRes.Error == string.Empty)
                {
                    var loggedUser = execRes.Output.Split(Environment.NewLine).FirstOrDefault()?.Split(' ').FirstOrDefault();
                    _logger.LogDebug("Working with user " + loggedUser);
                    return loggedUser;
                }

                _logger.LogWarning("Failed to impersonate user");
                return string.Empty;
            }
            catch (Exception e)
            {
                _logger.LogWarning("Failed to impersonate user");
                _logger.LogExceptionAsError(e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Accepts only an exact LinuxLocalProxySetup, not other ILocalProxySetup types. Returns
        /// false when no user is found, a value holds a rejected character, or anything throws.
        /// Otherwise it returns true after issuing all seven gsettings set commands, whose exit
        /// codes and Error output are not examined, so true means the commands ran, not that they
        /// took effect.
        /// </summary>
        protected override bool SetLocalProxySetup(ILocalProxySetup localProxySetup)
        {
            try
            {
                if (localProxySetup.GetType() != typeof(LinuxLocalProxySetup))
                {
                    return false;
                }

                var linuxLocalProxySetup = (LinuxLocalProxySetup)localProxySetup;

                var user = GetLoggedUserName();

                if (user == string.Empty)
                {
                    return false;
                }

                // Ports are uint and UseSameProxy is bool, so only the string values need the
                // character check before they go inside the single- and double-quoted commands.
                if (!IsShellSafe(user) ||
                    !IsShellSafe(linuxLocalProxySetup.Mode) ||
                    !IsShellSafe(linuxLocalProxySetup.IgnoreHosts) ||
                    !IsShellSafe(linuxLocalProxySetup.HttpProxy.Host) ||
                    !IsShellSafe(linuxLocalProxySetup.HttpsProxy.Host))
                {
                    _logger.LogWarning("Local proxy setup contains unsupported characters");
                    return false;
                }

                var suArguments = "";

                // The list comes back already wrapped in backslash-escaped double quotes, so its
                // inner quoting survives the outer double-quoted `su -c` command.
                var ignoreHosts = linuxLocalProxySetup.GetIgnoreHostsToLinux();
                suArguments = user + " -c \"gsettings set org.gnome.system.proxy ignore-hosts " + ignoreHosts;
                _processExecutor.Execute("su", suArguments, true, _processExecutorTimeout);

                suArguments = user + " -c \"gsettings set org.gnome.system.proxy mode \'" + linuxLocalProxySetup.Mode + "\'\""; 
                _processExecutor.Execute("su", suArguments, true, _processExecutorTimeout);

                // bool.ToString gives "True" or "False"; ToLower turns that into the lower-case
                // form written here.
                suArguments = $"{user} -c \"gsettings set org.gnome.system.proxy use-same-proxy {linuxLocalProxySetup.UseSameProxy.ToString().ToLower()}\"";
                _processExecutor.Execute("su", suArguments, true, _processExecutorTimeout);


                suArguments = $"{user} -c \"gsettings set org.gnome.system.proxy.http host \'{linuxLocalProxySetup.HttpProxy.Host}\'\"";
                _processExecutor.Execute("su", suArguments, true, _processExecutorTimeout);

                suArguments = $"{user} -c \"gsettings set org.gnome.system.proxy.http port {linuxLocalProxySetup.HttpProxy.Port}\"";
                _processExecutor.Execute("su", suArguments, true, _processExecutorTimeout);


                suArguments = $"{user} -c \"gsettings set org.gnome.system.proxy.https host \'{linuxLocalProxySetup.HttpsProxy.Host}\'\"";
                _processExecutor.Execute("su", suArguments, true, _processExecutorTimeout);

                suArguments = $"{user} -c \"gsettings set org.gnome.system.proxy.https port {linuxLocalProxySetup.HttpsProxy.Port}\"";
                _processExecutor.Execute("su", suArguments, true, _processExecutorTimeout);

                return true;
            }
            catch (Exception e)
            {
                _logger.LogExceptionAsError(e);
                return false;
            }
        }

        protected override ILocalProxySetup CleanLocalProxySetup()
        {
            return new LinuxLocalProxySetup();
        }

        /// <summary>
        /// State of one GNOME proxy configuration. The defaults (mode "none", same proxy for all
        /// protocols, no hosts, port 0) are what CleanLocalProxySetup returns.
        /// </summary>
        private class LinuxLocalProxySetup : ILocalProxySetup
        {
            public string Mode { get; set; } = "none";
            public bool UseSameProxy { get; set; } = true;
            public string? IgnoreHosts { get; set; }
            public LinuxLocalProxyData HttpProxy { get; set; } = new ();
            public LinuxLocalProxyData HttpsProxy { get; set; } = new ();

            public void SetMode(string value)
            {
                // gsettings prints strings in single quotes, e.g. 'manual' becomes manual.
                Mode = value.Trim('\'');
            }

            public void SetUseSameProxy(string value)
            {
                // Text that does not parse leaves the previous value; bool.TryParse ignores case,
                // so "true" and "True" both work.
                value = value.Trim('\'');

                if (bool.TryParse(value, out var result))
                {
                    UseSameProxy = result;
                }
            }

            public void SetIgnoreHostsFromServer(string value)
            {
                IgnoreHosts = value;
            }

            public string GetIgnoreHostsToLinux()
            {
                var ignoreHostsList = (IgnoreHosts?.Split(';') ?? Array.Empty<string>()).Select(i => "\'" + i + "\'").ToList();

                return "\\\"[" + string.Join(", ", ignoreHostsList) + "]\\\"";
            }

            public void SetIgnoreHostsFromLinux(string value)
            {
                value = value.Replace("@as ", string.Empty);
                value = value.TrimStart('[');
                value = value.TrimEnd(']');

                var exceptionList = value.Split(',').Select(exception => exception.Trim(' ').Trim('\'')).ToList();

                IgnoreHosts = string.Join(';', exceptionList);
            }

            public override string ToString()
            {
                return $"Mode: {Mode} ; UseSameProxy: {UseSameProxy} ; IgnoreHosts: {IgnoreHosts} ; HttpProxy: {HttpProxy} ; HttpsProxy: {HttpsProxy}";
            }

            /// <summary>
            /// Compares every field; a null IgnoreHosts equals an empty one. The argument must not
            /// be null, since GetType is called on it.
            /// </summary>
            public bool Equals(ILocalProxySetup value)
            {
                if (value.GetType() != typeof(LinuxLocalProxySetup))
                {
                    return false;
                }

                var linuxLocalProxySetup = (LinuxLocalProxySetup)value;

                if (linuxLocalProxySetup.Mode.Equals(Mode) &&
                    linuxLocalProxySetup.UseSameProxy.Equals(UseSameProxy) &&
                    linuxLocalProxySetup.HttpProxy.Equals(HttpProxy) &&
                    linuxLocalProxySetup.HttpsProxy.Equals(HttpsProxy) &&
                    (linuxLocalProxySetup.IgnoreHosts ?? string.Empty).Equals(IgnoreHosts ?? string.Empty))
                {
                    return true;
                }

                return false;
            }

            public void SetNullsToDefaults()
            {
            }

            /// <summary>
            /// Same comparison as Equals; strings get no separate handling.
            /// </summary>
            public bool StringsEquals(ILocalProxySetup value)
            {
                return Equals(value);
            }
        }

        /// <summary>
        /// Host and port of one proxy protocol; Port stays 0 until a value is parsed or assigned.
        /// </summary>
        private class LinuxLocalProxyData
        {
            public string? Host { get; set; }
            public uint Port { get; set; } = 0;

            public override string ToString()
            {
                return $"Host={Host} ; Port={Port}";
            }

            /// <summary>
            /// Null and empty hosts compare equal; a null argument throws.
            /// </summary>
            public bool Equals(LinuxLocalProxyData value)
            {
                if ((value.Host ?? string.Empty).Equals(Host ?? string.Empty) && value.Port.Equals(Port))
                {
                    return true;
                }

                return false;
            }

            public void SetHost(string value)
            {
                // Strips the single quotes gsettings prints around a string value.
                Host = value.Trim('\'');
            }

            /// <summary>
            /// Text that is not a non-negative whole number in uint range leaves Port unchanged.
            /// </summary>
            public void SetPort(string value)
            {
                value = value.Trim('\'');

                if (uint.TryParse(value, out var valueUint))
                {
                    Port = valueUint;
                }
            }
        }
    }
}
