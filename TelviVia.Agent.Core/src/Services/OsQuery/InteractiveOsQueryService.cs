/*
 * Runs SQL against osquery by launching its executable as a process and turning the JSON output
 * into a gather event. GetOsQueryExecutable picks the executable path from the
 * OPENCLOUD_AGENT_EXECUTION_MODE environment variable. IsOsQueryValid and GatherOsQueryAsync both
 * go through it, so when that variable is empty or names an unknown mode the first throws and the
 * task from the second faults. BuildGatherEvent stamps the id and start time, and
 * GatherOsQueryAsync stamps the end time whether or not the query succeeded.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.OsQuery;
using TelviVia.Agent.Core.Services.PlatformManager;
using System;
using System.IO;
using System.Reflection;

namespace TelviVia.Agent.Core.Services.OsQuery
{
    public class InteractiveOsQueryService : IInteractiveOsQueryService
    {
        /// <summary>
        /// Passed to the process executor on every query run.
        /// </summary>
        private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(45);

        private readonly ILogger<InteractiveOsQueryService> _logger;
        private readonly IProcessExecutor _processExecutor;
        private readonly IPlatformManager _platformManager;
        private IntPtr _userToken;

        public InteractiveOsQueryService(IProcessExecutor processExecutor, IPlatformManager platformManager)
        {
            _processExecutor = processExecutor;
            _platformManager = platformManager;
            // The logger comes from the Di container rather than from the constructor, unlike the
            // other two dependencies.
            _logger = Di.Get<ILogger<InteractiveOsQueryService>>();
        }

        /// <summary>
        /// Resolves the path the same way GatherOsQueryAsync does, so a missing or unsupported
        /// execution mode makes it throw rather than return false.
        /// </summary>
        public bool IsOsQueryValid()
        {
            // Check if the osquery executable exists in the specified path
            return File.Exists(GetOsQueryExecutable());
        }

        /// <summary>
        /// Runs the query through the osquery executable; Results stays null when it fails.
        /// </summary>
        public Task<OsQueryResult> GatherOsQueryAsync(Guid gatherEventId, string sqlQuery)
        {
            // Runs on the thread pool; an exception from path resolution or from parsing the
            // output faults the returned task and is not logged here.
            return Task.Run(() =>
            {
                var result = BuildGatherEvent<OsQueryResult>(gatherEventId);
                // Each double quote in the query is written as a backslash and a quote, so the
                // query stays one quoted argument after --json.
                var (code, output, error, exception) = _processExecutor.Execute(GetOsQueryExecutable(),
                    $"-S --json \"{sqlQuery.Replace("\"", "\\\"")}\"", true, QueryTimeout, false);
                // Success needs exit code 0 and no exception; each JSON object in the output
                // becomes one dictionary mapping column names to string values.
                if (code == 0 && exception == null)
                {
                    result.Results = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(output);
                }
                else
                {
                    _logger.LogWarning($"osquery failed (exit code {code}): {error} {exception?.Message}");
                }

                // Set on both paths, so a failed query still has start and end times but null
                // Results.
                result.GatherEndDateTime = DateTime.UtcNow;
                return result;
            });
        }

        public void SetUserToken(IntPtr userToken)
        {
            _userToken = userToken;
        }

        /// <summary>
        /// The relative paths below resolve against the process's current directory; only the
        /// service and soluble modes anchor on the directory of the executing assembly.
        /// </summary>
        public string GetOsQueryExecutable()
        {
            string osqueryPath;

            string executionMode = Environment.GetEnvironmentVariable("OPENCLOUD_AGENT_EXECUTION_MODE");
            if (string.IsNullOrEmpty(executionMode))
            {
                throw new ArgumentNullException("Environment variable OPENCLOUD_AGENT_EXECUTION_MODE is empty");
            }

            // Test mode climbs five directories and then enters src before the UI project's lib
            // folder for the lower-cased platform name.
            if (executionMode.Equals("test", StringComparison.OrdinalIgnoreCase))
            {
                osqueryPath = Path.Combine(
                    "..",
                    "..",
                    "..",
                    "..",
                    "..",
                    "src",
                    "TelviVia.Agent.Soluble.UI",
                    "lib",
                    _platformManager.GetPlatformName().ToLower(),
                    _platformManager.GetOsQueryInteractiveRelativeExecutablePath());
            }
            else if (executionMode.Equals("console", StringComparison.OrdinalIgnoreCase)) // debug console mode
            {
                // Console mode leaves out src and climbs five directories on Linux but four on
                // other platforms.
                if (_platformManager.IsLinux())
                {
                    osqueryPath = Path.Combine(
                        "..",
                        "..",
                        "..",
                        "..",
                        "..",
                        "TelviVia.Agent.Soluble.UI",
                        "lib",
                        _platformManager.GetPlatformName().ToLower(),
                        _platformManager.GetOsQueryInteractiveRelativeExecutablePath());
                }
                else
                {
                    osqueryPath = Path.Combine(
                        "..",
                        "..",
                        "..",
                        "..",
                        "TelviVia.Agent.Soluble.UI",
                        "lib",
                        _platformManager.GetPlatformName().ToLower(),
                        _platformManager.GetOsQueryInteractiveRelativeExecutablePath());
                }
            }
            else if (executionMode.Equals("service", StringComparison.OrdinalIgnoreCase)
                || executionMode.Equals("soluble", StringComparison.OrdinalIgnoreCase))
            {
                string osqueryRelativePath = _platformManager.GetOsQueryInteractiveRelativeExecutablePath();
                osqueryPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), osqueryRelativePath);
            }
            else
            {
                throw new ArgumentException($"Unsupported executionMode [ {executionMode} ]");
            }

            return osqueryPath;
        }

        /// <summary>
        /// Works for any GatherEvent subtype with a parameterless constructor, setting only the id
        /// and a UTC start time; callers fill in the rest.
        /// </summary>
        public static TEntity BuildGatherEvent<TEntity>(Guid gatherEventId) where TEntity : GatherEvent, new()
        {
            return new TEntity
            {
                GatherEventId = gatherEventId,
                GatherStartDateTime = DateTime.UtcNow
            };
        }
    }
}
