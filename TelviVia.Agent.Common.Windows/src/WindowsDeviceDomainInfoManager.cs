/*
 * Runs the Windows dsregcmd /status command through the script executor with a 10-second timeout
 * and turns its text output into a DeviceState. The three join flags come from plain substring
 * checks for a ' : YES' line. The tenant and domain names are pulled out with regular expressions
 * that read to the end of their line. A failed run logs an error and yields null, so callers must
 * handle a missing state.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.DeviceDomainInfo;
using TelviVia.Agent.Scripts;

namespace TelviVia.Agent.Common.Windows;

public class WindowsDeviceDomainInfoManager : IDeviceDomainInfoManager
{
    private const int GetDeviceStatusTimeoutInSeconds = 10;
    private const string DeviceStateDisabledValue = "NO";
    private const string DeviceStateEnabledValue = "YES";
    private const string AzureAdJoinedParameterName = "AzureAdJoined";
    private const string EnterpriseJoinedParameterName = "EnterpriseJoined";
    private const string DomainJoinedParameterName = "DomainJoined";

    private readonly ILogger<WindowsDeviceDomainInfoManager> _logger;
    private readonly IScriptExecutor _scriptExecutor;

    public WindowsDeviceDomainInfoManager(ILogger<WindowsDeviceDomainInfoManager> logger,
        IScriptExecutor scriptExecutor)
    {
        _logger = logger;
        _scriptExecutor = scriptExecutor;
    }


    public async Task<DeviceState> Parse()
    {
        DeviceState deviceState = null;

        // Impersonation is turned off only when the agent execution mode environment variable
        // equals "soluble", ignoring case; an unset variable gives null, which does not match, so
        // the script then runs impersonated.
        var impersonate = !"soluble".Equals(Environment.GetEnvironmentVariable("OPENCLOUD_AGENT_EXECUTION_MODE"), StringComparison.OrdinalIgnoreCase);

        var executorInput = new ScriptExecutorInput()
        {
            Impersonate = impersonate, 
            Key = "WindowsDeviceDomainInfoManager",
            ScriptType = ScriptType.Shell,
            Timeout = TimeSpan.FromSeconds(GetDeviceStatusTimeoutInSeconds),
            Script = $"dsregcmd /status"
        };

        var scriptExecutionResult = await _scriptExecutor.Execute(executorInput, true);

        if (scriptExecutionResult.Result)
        {
            var commandResult = scriptExecutionResult.StdOut; 
            // A flag is true only when the exact text 'Name : YES' appears, so different spacing
            // or casing reads as false.
            deviceState = new DeviceState()
            {
                AzureAdJoined = commandResult.Contains("AzureAdJoined : YES"),
                DomainJoined = commandResult.Contains("DomainJoined : YES"),
                EnterpriseJoined = commandResult.Contains("EnterpriseJoined : YES"),
                
            };

            // A false flag with no matching ' : NO' line means the value was missing or
            // unexpected; the checks are chained with else, so at most one warning is logged per
            // run, for the first such flag in the order AzureAdJoined, DomainJoined,
            // EnterpriseJoined.
            if (!deviceState.AzureAdJoined && !commandResult.Contains("AzureAdJoined : NO"))
            {
                _logger.LogWarning("The AzureAdJoined parameter has an invalid setting");
            }
            else if (!deviceState.DomainJoined && !commandResult.Contains("DomainJoined : NO"))
            {
                _logger.LogWarning("The DomainJoined parameter has an invalid setting");
            }
            else if (!deviceState.EnterpriseJoined && !commandResult.Contains("EnterpriseJoined : NO"))
            {
                _logger.LogWarning("The EnterpriseJoined parameter has an invalid setting");
            }

            // The leading non-word characters stop this from matching inside a longer name; the
            // capture runs to the end of the line and is trimmed of spaces and the carriage return.
            var tenantNameRegex = new Regex("[^0-9a-zA-Z_]+TenantName : (.*)");
            var match = tenantNameRegex.Match(commandResult);
            if (match.Success)
            {
                deviceState.TenantName = match.Groups[1].Value.Trim();
            }

            // Same rule as the tenant name: a line such as '   DomainName : CORP' yields 'CORP',
            // and with no match DomainName is left unset.
            var domainNameRegex = new Regex("[^0-9a-zA-Z_]+DomainName : (.*)");
            match = domainNameRegex.Match(commandResult);
            if (match.Success)
            {
                deviceState.DomainName = match.Groups[1].Value.Trim();
            }
        }
        else
        {
            _logger.LogError("Device status information could not be obtained");
        }

        return deviceState;
    }
}
