/*
 * Keeps a folder of VPN configuration files next to the running assembly in step with the
 * configuration the agent receives, and lists the files it holds. A derived service first sets the
 * folder name and file extension. It then calls GetVpnConfigurationChanges with each new
 * configuration and acts on the returned file names. Connecting, disconnecting, reporting state
 * and choosing callbacks are left to derived classes. The username, session and address properties
 * are plain shared state that this class never reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Services.Payload.Commands;
using TelviVia.Agent.Grpc.Service;
using TelviVia.Agent.Vpn.WireGuard;
using SystemWrapper.IO;

namespace TelviVia.Agent.Vpn
{
    /// <summary>
    /// Shared base for VPN services; the type parameters fix the configuration, profile and
    /// change-event types that derived services use.
    /// </summary>
    public abstract class
        VpnServiceBase<TVpnConfiguration, TVpnConnectionProfile, TVpnConfigurationChanged> : IVpnService<
            TVpnConfiguration, TVpnConnectionProfile, TVpnConfigurationChanged>, INotificationAwareService
        where TVpnConfiguration : VpnConfigurationBase
        where TVpnConnectionProfile : VpnConnectionProfileBase
        where TVpnConfigurationChanged : VpnConfigurationChanged
    {
        private readonly ILogger<IVpnService<TVpnConfiguration, TVpnConnectionProfile, TVpnConfigurationChanged>>
            _logger;

        private readonly IFileWrap _fileWrapper;
        private readonly IDirectoryWrap _directoryWrapper;
        private IDirectoryInfoWrap _directoryInfoWrapper;
        /// <summary>
        /// Both must be set by the derived class before either folder method runs; they build the
        /// folder path and the "*&lt;extension&gt;" search pattern.
        /// </summary>
        protected string VpnConfigFolderName;
        protected string VpnConfigFileExtension;

        protected VpnServiceBase(
            ILogger<IVpnService<TVpnConfiguration, TVpnConnectionProfile, TVpnConfigurationChanged>> logger,
            IFileWrap fileWrapper, IDirectoryWrap directoryWrapper)
        {
            _logger = logger;
            _fileWrapper = fileWrapper;
            _directoryWrapper = directoryWrapper;
            // VPN is on by default until a caller turns it off.
            VpnEnabled = true;
        }

        #region Interface IVpnService<TVpnConfiguration, TVpnConnectionProfile, TVpnConfigurationChanged>

        public bool VpnEnabled { get; set; }
        public abstract bool TryingToConnect { get; set; }
        public abstract void ConfigureCallbacks(Action<TVpnConfigurationChanged> vpnConfigurationChangedCallback,
            Action wireGuardVpnAuthenticationPerformedCallback,
            Action<string> wireGuardVpnServerChosenCallback);

        public abstract VpnConfigureResult Configure(TVpnConfiguration configuration);
        public abstract Task Notify(IServiceNotification serviceNotification, CancellationToken cancellationToken);

        public abstract Task<ConnectVpnResponse> ConnectAsync(TVpnConnectionProfile connectionProfile);
        public abstract Task<VpnManagementServiceState> GetStateAsync(bool forceRefresh, bool forceDisconnect, string disconnectReason);
        public abstract Task<DisconnectVpnResponse> Disconnect(bool asyncWait = false);
        public SecureString Username { get; set; }
        public SecureString SessionId { get; set; }
        public string Ip { get; set; }
        public string SwitchIp { get; set; }
        public string Mac { get; set; }
        public string FarmId { get; set; }
        public string LastTelrevoServer { get; set; }

        public abstract string GetFarmId(string configFileName);

        #endregion

        /// <summary>
        /// Makes the folder match the given configuration and returns the names of the files it
        /// deleted or wrote; an empty list means nothing changed.
        /// </summary>
        protected List<string> GetVpnConfigurationChanges(AgentVpnConfig agentVpnConfig)
        {
            var changedFiles = new List<string>();
            try
            {
                // The folder is resolved against the executing assembly's directory, so it does
                // not depend on the working directory.
                var configFolderName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!,
                    VpnConfigFolderName);
                if (!_directoryWrapper.Exists(configFolderName))
                {
                    _logger.LogInformation($"Folder {VpnConfigFolderName} not exists. Creating folder.");
                    _directoryWrapper.CreateDirectory(configFolderName);
                }
                
                // A null configuration means no configurations at all, so every file directly in
                // the folder is removed, whatever its extension.
                if (agentVpnConfig == null)
                {
                    // The DirectoryInfo wrapper is rebuilt on every call because it is bound to
                    // one path.
                    _directoryInfoWrapper = new DirectoryInfoWrap(configFolderName);
                    foreach (var fileInfo in _directoryInfoWrapper.GetFiles())
                    {
                        fileInfo.Delete();
                        changedFiles.Add(fileInfo.Name);
                    }
                }
                else
                {
                    var dictionary = agentVpnConfig.AdditionalData;
                    // Subfolders are searched too, but a file is kept or deleted only by its name
                    // without extension. For example, with keys {"a","c"} and files a and b, b is
                    // deleted.
                    foreach (var fileName in _directoryWrapper.GetFiles(configFolderName, $"*{VpnConfigFileExtension}",
                                 SearchOption.AllDirectories))
                    {
                        var strippedFileName = Path.GetFileNameWithoutExtension(fileName);
                        if (!dictionary.ContainsKey(strippedFileName))
                        {
                            _fileWrapper.Delete(fileName);
                            changedFiles.Add(Path.GetFileName(fileName));
                        }
                    }

                    // Each key becomes "<key><extension>" in the top folder. Continuing the
                    // example, c is created, and a is rewritten only when its text differs.
                    foreach (var (key, value) in dictionary)
                    {
                        var fileName = Path.Combine(configFolderName, $"{key}{VpnConfigFileExtension}");
                        // Unchanged files are neither rewritten nor reported, so callers only
                        // react to real changes.
                        if (!File.Exists(fileName) || !FileHelper.FileContentsAreEquals(File.ReadAllText(fileName), value.ToString()))
                        {
                            _fileWrapper.Delete(fileName);
                            _fileWrapper.WriteAllText(fileName, (string)value);
                            changedFiles.Add(Path.GetFileName(fileName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown. The caller gets only the names changed before the
                // failure, and the folder may be half updated.
                _logger.LogException(ex);
            }

            return changedFiles;
        }

        /// <summary>
        /// Returns file names without paths from the folder and its subfolders, matching the
        /// configured extension.
        /// </summary>
        public string[] GetVpnConfigurations()
        {
            try
            {
                var configFolderName =
                    Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, VpnConfigFolderName);
                // An existing but empty folder gives an empty array, not null.
                if (Directory.Exists(configFolderName))
                {
                    return Directory
                        .GetFiles(configFolderName, $"*{VpnConfigFileExtension}", SearchOption.AllDirectories)
                        .Select(f => Path.GetFileName(f))
                        .ToArray();
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
            // Null means the folder is missing or listing failed.
            return null;
        }

        public abstract List<WireGuardVpnConnectionParameter> GetConnectionParameters(IDictionary<string, JToken> parameters);
    }
}
