/*
 * Loads the agent's appsettings.json from a config folder into a typed configuration object, and
 * first reconciles it with a backup when an update has left both an UpdateVariables.json and an
 * appsettings.json.bkp. Configure picks the folder. ConfigureInternal applies the update rules and
 * registers the base and environment-specific files with a ConfigurationBuilder. ReadFile then
 * deserializes the file into LastConfiguration, which Get and GetAll serve. Values carried over
 * from the backup are written straight into appsettings.json by SetValue, which walks
 * colon-separated keys through the JSON tree and re-reads the file after each write.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.PlatformManager;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TelviVia.Agent.Core.Configuration
{
    /// <summary>
    /// To manage appsettings
    /// </summary>
    public class BaseConfigurationManager : IBaseConfigurationManager
    {
        private readonly ILogger<BaseConfigurationManager> _logger;
        private readonly IPlatformManager _platformManager;
        /// <summary>
        /// Set only when ConfigureInternal registers the environment file; for example,
        /// EnvironmentName "prod" gives "appsettings.prod.json".
        /// </summary>
        private string _environmentAppSettingsFileName;

        /// <summary>
        /// Full path of the live appsettings.json that ReadFile and SetValue read and write, so
        /// ConfigureInternal must set it before either runs.
        /// </summary>
        protected string ResultantAppSettingsFilePath;
        protected IConfigurationBuilder ConfigurationBuilder;
        protected readonly string EnvironmentName;
        protected readonly string ExecutionMode;
        /// <summary>
        /// Folder holding appsettings.json; on Windows it is also the backup folder, so it must be
        /// set before any backup path is built.
        /// </summary>
        protected string ResultantAppSettingsPath;
        /// <summary>
        /// Stays null until ReadFile runs, so Get and GetAll fail if Configure has not been called.
        /// </summary>
        protected IBaseConfiguration LastConfiguration = null;

        /// <summary>
        /// Class constructor
        /// </summary>
        public BaseConfigurationManager()
        {
            //Create a logger instance
            _logger = Di.Get<ILogger<BaseConfigurationManager>>();

            //Create a platform manager instance
            _platformManager = Di.Get<IPlatformManager>();

            //Get the environment
            EnvironmentName = Environment.GetEnvironmentVariable("OPENCLOUD_AGENT_ENVIRONMENT");
            // Both environment variables are mandatory, and construction throws rather than
            // running with an unknown environment or mode.
            if (string.IsNullOrEmpty(EnvironmentName))
            {
                throw new ArgumentNullException("Environment variable 'OPENCLOUD_AGENT_ENVIRONMENT' is null or empty");
            }
            _logger.LogInformation("OPENCLOUD_AGENT_ENVIRONMENT = " + EnvironmentName);

            ExecutionMode = Environment.GetEnvironmentVariable("OPENCLOUD_AGENT_EXECUTION_MODE");
            if (string.IsNullOrEmpty(ExecutionMode))
            {
                throw new ArgumentNullException("Execution mode environment variable 'OPENCLOUD_AGENT_EXECUTION_MODE' is null or empty");
            }
            _logger.LogInformation("OPENCLOUD_AGENT_EXECUTION_MODE = " + ExecutionMode);
        }

        /// <summary>
        /// Configures the configuration settings.
        /// </summary>
        /// <param name="supportBackupConfigurationFile">Support backup configuration.</param>
        public virtual void Configure(bool supportBackupConfigurationFile = true)
        {
            string rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string appSettingsPath = null;
            // In "test" mode, matched in any casing, the config folder is resolved from the
            // working directory into the unit test project's output instead of next to the
            // executing assembly.
            if(ExecutionMode.Equals("test",StringComparison.OrdinalIgnoreCase))
            {
                appSettingsPath = Path.Combine(Directory.GetCurrentDirectory(), "../../../../TelviVia.Agent.Core.Unit.Tests/bin/Debug/net6.0", "config");
            }
            else
            {
                appSettingsPath = Path.Combine(rootPath, "config");
            }
            // ConfigureInternal may rewrite or replace appsettings.json, so the file is read only
            // after it returns.
            ConfigureInternal(appSettingsPath, supportBackupConfigurationFile);
            ReadFile();
        }

        /// <inheritdoc />
        public TEntity Get<TEntity>()
        {
            // Delegates to the deserialized configuration and throws if LastConfiguration has not
            // been populated.
            return LastConfiguration.Get<TEntity>();
        }

        /// <inheritdoc />
        public TEntity GetAll<TEntity>()
        {
            // A plain cast, so TEntity must match the runtime type of LastConfiguration or an
            // InvalidCastException is thrown.
            return (TEntity)LastConfiguration;
        }

        /// <summary>
        /// Reloads the configuration variables by reading appsettings again.
        /// </summary>
        public void ReloadConfiguration()
        {
            // Re-reads only the file at ResultantAppSettingsFilePath; the ConfigurationBuilder is
            // not rebuilt.
            ReadFile();
        }

        /// <summary>
        /// Determines whether the specified app settings includes an update variables file.
        /// </summary>
        /// <param name="appSettingsPath">App settings path.</param>
        protected bool HasUpdateInfo(string appSettingsPath)
        {
            // Assigned here as well because GetBackupAppSettingsFolderPath returns this folder on
            // Windows.
            ResultantAppSettingsPath = appSettingsPath;
            string updateVariablesFilePath = Path.Combine(appSettingsPath, "UpdateVariables.json");
            string backupAppSettingsFilePath = GetBackupAppSettingsFilePath();

            // Both files are required: the update file says what to preserve, and the backup
            // supplies the older values.
            bool returnValue = File.Exists(updateVariablesFilePath) && File.Exists(backupAppSettingsFilePath);

            _logger.LogInformation($"Has update info: {returnValue}. updateVariablesFilePath={updateVariablesFilePath}; backupAppSettingsFilePath={backupAppSettingsFilePath}");

            return returnValue;
        }

        /// <summary>
        /// Configures the internal.
        /// </summary>
        /// <param name="appSettingsPath">App settings path.</param>
        /// <param name="supportBackupConfigurationFile">if set to <c>true</c> [support backup configuration file].</param>
        protected void ConfigureInternal(string appSettingsPath, bool supportBackupConfigurationFile)
        {
            ResultantAppSettingsPath = appSettingsPath;
            ResultantAppSettingsFilePath = Path.Combine(ResultantAppSettingsPath, "appsettings.json");

            // Reconciliation runs only when backups are allowed and both files exist; any failure
            // inside it is logged, and loading continues with whatever appsettings.json is then on
            // disk.
            if (supportBackupConfigurationFile && HasUpdateInfo(appSettingsPath))
            {
                try
                {
                    string updateVariablesFilePath = Path.Combine(appSettingsPath, "UpdateVariables.json");
                    string backupAppSettingsFilePath = GetBackupAppSettingsFilePath();
                    UpdateVariables updateVariables = JsonConvert.DeserializeObject<UpdateVariables>(File.ReadAllText(updateVariablesFilePath));
                    string preserve = updateVariables.Preserve;

                    // Preserve values other than "newer" and "older" match no case and leave both
                    // files untouched.
                    switch (preserve)
                    {
                        case "newer":
                            _logger.LogInformation("Preserving newer configuration.");

                            List<UpdateVariable> parameterExceptions = updateVariables.ParameterExceptions;

                            // With no parameter exceptions, "newer" keeps the current
                            // appsettings.json as it is and only deletes the backup below.
                            if (parameterExceptions.Count > 0)
                            {
                                _logger.LogInformation("The newer configuration will be the default one with some parameter exceptions. Their values will be taken from an appsettings backup and overwritten in actual configuration.");
                                ConfigurationBuilder = new ConfigurationBuilder();
                                ConfigurationBuilder = ConfigurationBuilder.SetBasePath(Path.GetDirectoryName(backupAppSettingsFilePath));
                                ConfigurationBuilder = ConfigurationBuilder.AddJsonFile("appsettings.json.bkp", optional: false, reloadOnChange: false);
                                IConfigurationRoot oldConfiguration = ConfigurationBuilder.Build();

                                foreach (var parameter in parameterExceptions)
                                {
                                    _logger.LogInformation("Updating parameter " + parameter.Parameter + " of type " + parameter.Type);
                                    // Configuration keys use ':' to reach nested sections, and
                                    // leaf values come back as strings; a key absent from the
                                    // backup yields null and is skipped.
                                    object value = oldConfiguration.GetValue<object>(parameter.Parameter);
                                    if (value == null)
                                    {
                                        _logger.LogInformation("The parameter " + parameter.Parameter + " does not exist in old configuration");
                                    }
                                    else
                                    {
                                        // Parse the parameter value type
                                        Type parameterType = typeof(string).Assembly.GetType("system." + parameter.Type, false, ignoreCase: true);
                                        // The type name is looked up case-insensitively as a
                                        // System type in the core library: "Int32" resolves to
                                        // System.Int32, while "int" becomes "system.int", is not
                                        // found, and is only logged.
                                        if (parameterType == null)
                                        {
                                            _logger.LogWarning("Update variable " + parameter.Parameter + " cannot be converted to a valid type");
                                        }
                                        else
                                        {
                                            // Converting the backup's string, for example "30"
                                            // with Type "Int32", to the integer 30 makes the value
                                            // be written to the JSON as a number rather than a
                                            // string.
                                            dynamic typedValue = Convert.ChangeType(value, parameterType);
                                            SetValue(parameter.Parameter, typedValue);
                                        }
                                    }
                                }
                            }
                            //Delete appsettings.json.bkp file
                            File.Delete(backupAppSettingsFilePath);
                            break;
                        case "older":
                            _logger.LogInformation("Preserving older configuration from an appsettings backup.");
                            // The current file is deleted first because File.Move fails when the
                            // destination exists; afterwards the backup becomes appsettings.json
                            // and no backup file remains.
                            File.Delete(ResultantAppSettingsFilePath);
                            File.Move(backupAppSettingsFilePath, ResultantAppSettingsFilePath);
                            break;
                    }
                }
                catch (Exception error)
                {
                    // Only logged, so an unreadable UpdateVariables.json or backup does not stop
                    // configuration.
                    _logger.LogException(error);
                }
            }

            try
            {
                // Rebuilt from scratch, replacing the builder used above for the backup.
                ConfigurationBuilder = new ConfigurationBuilder();
                ConfigurationBuilder = ConfigurationBuilder.SetBasePath(appSettingsPath);
                // The base file is required, the environment file is optional, and both reload on
                // change.
                ConfigurationBuilder = ConfigurationBuilder.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                if (!string.IsNullOrEmpty(EnvironmentName))
                {
                    _environmentAppSettingsFileName = "appsettings." + EnvironmentName + ".json";
                    ConfigurationBuilder = ConfigurationBuilder.AddJsonFile(_environmentAppSettingsFileName, optional: true, reloadOnChange: true);
                }

                // The built root is not stored; building here surfaces errors such as a missing or
                // malformed appsettings.json, which are logged instead of thrown.
                ConfigurationBuilder.Build();
            }
            catch (Exception error)
            {
                _logger.LogException(error);
            }
        }

        /// <summary>
        /// Gets a path of a backup appsettings file folder, depending of Operational System.
        /// </summary>
        protected virtual string GetBackupAppSettingsFolderPath()
        {
            string appSettingsBackupFilePath = string.Empty;

            // On platforms other than Windows, macOS or Linux the folder stays empty, so the
            // backup path becomes the bare file name, resolved against the working directory.
            if (_platformManager.IsWindows())
            {
                // On Windows the backup sits beside appsettings.json in the config folder.
                appSettingsBackupFilePath = GetAppSettingsPath();
            }
            else if (_platformManager.IsMacOs() || _platformManager.IsLinux())
            {
                // On macOS and Linux the backup lives in a fixed temporary folder, independent of
                // the config folder.
                appSettingsBackupFilePath = "/tmp/telrevoagentbkp/ui";
            }

            return appSettingsBackupFilePath;
        }

        /// <summary>
        /// Gets the app settings path.
        /// </summary>
        protected string GetAppSettingsPath()
        {
            return ResultantAppSettingsPath;
        }

        /// <summary>
        /// Reads the app settings file.
        /// </summary>
        protected virtual void ReadFile()
        {
            string appSettings = File.ReadAllText(ResultantAppSettingsFilePath);
            // Replaces LastConfiguration with a fresh InterfaceConfiguration on each call; a
            // missing file or invalid JSON throws here uncaught.
            LastConfiguration = JsonConvert.DeserializeObject<InterfaceConfiguration>(appSettings);
        }

        /// <summary>
        /// Gets the backup appsettings file path.
        /// </summary>
        protected string GetBackupAppSettingsFilePath()
        {
            // On Windows this depends on ResultantAppSettingsPath, so ConfigureInternal or
            // HasUpdateInfo must have set it first.
            return Path.Combine(GetBackupAppSettingsFolderPath(), "appsettings.json.bkp");
        }

        private void SetValue<TEntity>(string key, TEntity value)
        {
            try
            {
                // The file is parsed untyped so the whole JSON tree is written back, not only the
                // properties a typed model would know.
                dynamic appSettingsJsonObject = JsonConvert.DeserializeObject(File.ReadAllText(ResultantAppSettingsFilePath));
                // A key like "Logging:LogLevel:Default" becomes ["Logging", "LogLevel",
                // "Default"], one entry per nesting level.
                List<string> sectionPathArray = key.Split(":").ToList();

                setValueOnJsonObject(appSettingsJsonObject, sectionPathArray, value);

                string output = JsonConvert.SerializeObject(appSettingsJsonObject, Formatting.Indented);

                // Overwrites appsettings.json with indented JSON, then re-reads it so
                // LastConfiguration reflects the new value.
                File.WriteAllText(ResultantAppSettingsFilePath, output);

                ReloadConfiguration();
            }
            catch (ConfigurationErrorsException error)
            {
                _logger.LogException(error);
            }
            catch (Exception error)
            {
                // Errors are logged rather than thrown, so one failing parameter does not stop the
                // loop over the others; a failure before the write leaves the file unchanged.
                _logger.LogException(error);
            }
        }

        /// <summary>
        /// Handles one key segment per call: for ["A", "B", "c"] it descends into A, then into B,
        /// and assigns c there. An empty list changes nothing.
        /// </summary>
        private static void setValueOnJsonObject<TEntity>(dynamic jsonObject, IList<string> sectionPathArray, TEntity value)
        {
            if (sectionPathArray.Count == 0)
            {
                return;
            }

            string name = sectionPathArray[0];
            if (sectionPathArray.Count == 1)
            {
                jsonObject[name] = value;
            }
            else if (sectionPathArray.Count > 1)
            {
                // The list is shortened in place, so the caller's list is consumed; SetValue
                // builds a new one for each key.
                sectionPathArray.RemoveAt(0);
                // A section missing from the file is added, as a missing property is above.
                if (jsonObject[name] == null)
                {
                    jsonObject[name] = new JObject();
                }
                // Recurses into the existing or newly created section with the remaining segments.
                setValueOnJsonObject(jsonObject[name], sectionPathArray, value);
            }
        }
    }
}
