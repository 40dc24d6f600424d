namespace TelviVia.Agent.Soluble.UI.ViewModels
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using Microsoft.Extensions.Logging;
    using TelviVia.Agent.Core.Executor;
    using TelviVia.Agent.Core.Services.PlatformManager;
    using TelviVia.Agent.Soluble.UI.Views;
    using ReactiveUI;

    internal class RequestPrivilegesViewModel
    {
        private readonly ILogger<RequestPrivilegesViewModel> _logger;
        private readonly IProcessExecutor _processExecutor;
        private readonly IPlatformManager _platformManager;

        public RequestPrivilegesViewModel(
            ILogger<RequestPrivilegesViewModel> logger,
            IProcessExecutor processExecutor,
            IPlatformManager platformManager)
        {
            _logger = logger;
            _processExecutor = processExecutor;
            _platformManager = platformManager;
        }

        public string CdnScript { get; set; }

        public RequestPrivilegesWindow RequestPrivilegesWindow { get; set; }

        public void AcceptCommand()
        {
            _logger.LogInformation("UserAction: Restarting app with elevated privileges");

            string filePath;
            if (_platformManager.IsWindows())
            {
                // On Windows and macOS the entry assembly sits beside a native launcher of the
                // same name, which is started instead of the .dll.
                filePath = Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe");
            }
            else if (_platformManager.IsMacOs())
            {
                filePath = Assembly.GetExecutingAssembly().Location.Replace(".dll", string.Empty);
            }
            else
            {
                filePath = Process.GetCurrentProcess().MainModule?.FileName;
            }

            StartAsAdmin(filePath);

            // The dialog closes once the launch call returns. The current process is not exited
            // here.
            RequestPrivilegesWindow.Close();
        }

        public void CancelCommand()
        {
            _logger.LogInformation("UserAction: Canceled elevation of privileges");

            RequestPrivilegesWindow.Close();
        }

        private void StartAsAdmin(string filePath)
        {
            if (_platformManager.IsWindows())
            {
                // "runas" verb (verb parameter) is only supported when UseShellExecute is true, so it's for windows only
                string cdnCmd = CdnScript != null ? $"cdn \"{EscapeQuotedArgumentEnd(EscapeArgumentContent(CdnScript))}\"" : string.Empty;
                _processExecutor.Execute(filePath, cdnCmd, false, null, true, true, true, "runas");
            }
            else if (_platformManager.IsLinux())
            {
                // -E keeps the caller's environment under sudo; -b runs the app in the background
                // once the password is taken, so this copy does not wait for it to end.
                var sudoCommand = $"sudo -E -b {filePath}";
                if (!string.IsNullOrEmpty(CdnScript))
                {
                    sudoCommand = $"{sudoCommand} cdn '{EscapeShellSingleQuoted(CdnScript)}'";
                }

                // The whole sudo line is one double-quoted -c argument, so its quotes are escaped
                // once more. It waits up to five minutes, which leaves room for the password
                // prompt; the app's output goes elsewhere, so its pipes do not hold the wait.
                _processExecutor.Execute("/bin/bash", $"-c \"{EscapeArgumentContent(sudoCommand)} >/dev/null 2>&1\"", true, TimeSpan.FromMinutes(5), true, false, true, null);
            }
            else if (_platformManager.IsMacOs())
            {
                // & at the end should open app in separate process, not blocking current process
                // "with prompt" arg sets alert text visible when opening popup
                var appCommand = filePath;
                if (!string.IsNullOrEmpty(CdnScript))
                {
                    appCommand = $"{appCommand} cdn '{EscapeShellSingleQuoted(CdnScript)}'";
                }

                // Escapes run innermost first, matching how the string is parsed outermost first:
                // bash -c's double quotes, then the single-quoted osascript -e argument, then the
                // AppleScript string. Reordering them leaves a quote or backslash unescaped at one
                // of those layers.
                var escapedAppCommand = EscapeArgumentContent(EscapeShellSingleQuoted(EscapeAppleScriptString(appCommand)));
                _processExecutor.Execute("/bin/bash", $"-c \"osascript -e 'do shell script \\\"{escapedAppCommand} 2>&1 &\\\" with prompt \\\"TelreVoAgentSoluble request privileges\\\" with administrator privileges'\"", false, null, true, true, true, null);
            }
        }

        // Makes a value safe inside a single-quoted shell string
        private static string EscapeShellSingleQuoted(string value)
        {
            // Closes the single-quoted string, emits a backslash-escaped quote, then reopens,
            // because nothing can be escaped inside single quotes. For example, it's becomes
            // it'\''s.
            return value.Replace("'", "'\\''");
        }

        // Makes a value safe inside a double-quoted AppleScript string
        private static string EscapeAppleScriptString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // Makes a value safe inside a double-quoted process argument
        private static string EscapeArgumentContent(string value)
        {
            // A quote preceded by n backslashes becomes 2n backslashes plus an escaped quote, so
            // the backslashes stay literal. For example, a\" becomes a\\\".
            return Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
        }

        // Doubles trailing backslashes that are followed by the closing quote of an argument
        private static string EscapeQuotedArgumentEnd(string value)
        {
            // A trailing run of backslashes would otherwise escape the closing quote added after
            // it. For example, C:\dir\ becomes C:\dir\\ before it is wrapped in quotes.
            return Regex.Replace(value, "(\\\\+)$", "$1$1");
        }
    }
}
