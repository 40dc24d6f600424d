/*
 * Runs the configured osquery queries for the current platform, adds details to some results,
 * sends them to the ingestion processor and reports each stage through bindable state text,
 * progress bar and button properties. GatherAndSend first checks the file name in production, then
 * runs the queries on a thread-pool task and hands the collected dictionary to a continuation that
 * builds and sends the payload. During gathering, each successful query moves the bar by a fixed
 * share; while sending, a 50 ms timer cycles it; once the send returns, it is pinned full. The
 * system updates manager's start and end callbacks share one cancellation source: start schedules
 * a long-wait message and end cancels it. SolubleWindow must be assigned before CloseCommand or
 * the automatic close runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Soluble.Common;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.OsQuery;
using TelviVia.Agent.Core.Services.NetworkCharacterization;
using TelviVia.Agent.Core.Services.OsQuery;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.SystemUpdates;
using ReactiveUI;
using TelviVia.Agent.Soluble.UI.Resources.ViewModels;
using TelviVia.Agent.Soluble.UI.Views;

namespace TelviVia.Agent.Soluble.UI.ViewModels;

public class SolubleViewModel : ReactiveObject
{
    /// <summary>
    /// Full scale of the progress bar, used both to split progress among queries and to wrap and
    /// pin the bar.
    /// </summary>
    private const int MaximumProgressBarValue = 100;
    private readonly IIngestionProcessor _ingestionProcessor;
    private readonly ILogger<SolubleViewModel> _logger;
    private readonly IInteractiveOsQueryService _osQueryService;
    private readonly OsQueryConfiguration _osQueryConfiguration;
    private readonly INetworkCharacterizationService _networkCharacterizationService;
    private readonly IFilename _fileName;
    private readonly IPlatformManager _platformManager;

    /// <summary>
    /// Set on the gathering task and read by the continuation that builds the payload.
    /// </summary>
    private DateTime _endDateTime;
    private DateTime _startDateTime;

    private int _progressBarValue;
    private string _stateText;
    private bool _closeButtonIsVisible;
    private bool _progressBarIsVisible;
    private string _buttonText;

    public SolubleViewModel(ILogger<SolubleViewModel> logger, IInteractiveOsQueryService osQueryService, IIngestionProcessor ingestionProcessor, IServiceConfigurationManager solubleConfigurationManager, INetworkCharacterizationService networkCharacterizationService, IFilename fileName, IPlatformManager platformManager, ISystemUpdatesManager systemUpdatesManager)
    {
        _logger = logger;
        _osQueryService = osQueryService;
        _ingestionProcessor = ingestionProcessor;
        // The configuration is read once here, but its query list is filtered again on each
        // gather.
        _osQueryConfiguration = solubleConfigurationManager.Get<OsQueryConfiguration>();
        ProgressBarValue = 0;
        CloseButtonIsVisible = false;
        _networkCharacterizationService = networkCharacterizationService;
        _fileName = fileName;
        _platformManager = platformManager;
        // Stays false until a send result arrives, so a caller reading it after a failed check or
        // a failed send sees false.
        SuccessfullySentPayload = false;
        ButtonText = Resources.ViewModels.SolubleViewModel.CloseButton;

        // Both callbacks capture this one source, so an end call can cancel the delay that a start
        // call began.
        var gatherDelayCts = new CancellationTokenSource();
        systemUpdatesManager.OnGatherStart = () => OnSystemUpdatesGatherStart(gatherDelayCts.Token);
        systemUpdatesManager.OnGatherEnd = () => OnSystemUpdatesGatherEnd(gatherDelayCts);
    }

    public bool SuccessfullySentPayload { get; set; }

    public string ButtonText
    {
        get => _buttonText;
        set => this.RaiseAndSetIfChanged(ref _buttonText, value);
    }

    public int ProgressBarValue
    {
        get => _progressBarValue;
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }

    public bool ProgressBarIsVisible
    {
        get => _progressBarIsVisible;
        set => this.RaiseAndSetIfChanged(ref _progressBarIsVisible, value);
    }

    public string StateText
    {
        get => _stateText;
        set => this.RaiseAndSetIfChanged(ref _stateText, value);
    }

    public bool CloseButtonIsVisible
    {
        get => _closeButtonIsVisible;
        set => this.RaiseAndSetIfChanged(ref _closeButtonIsVisible, value);
    }

    /// <summary>
    /// Both CloseCommand and the automatic close after a WireGuard send dereference this, so it
    /// must be set first.
    /// </summary>
    public SolubleWindow SolubleWindow { get; set; }

    public async Task<bool> GatherAndSend()
    {
        StateText = Resources.ViewModels.SolubleViewModel.TextGather;
        // The check runs only when the variable equals "production" exactly (case-sensitive); if
        // it is unset or has any other value, the file name is not validated.
        var environment = Environment.GetEnvironmentVariable("OPENCLOUD_AGENT_ENVIRONMENT");
        if (!string.IsNullOrEmpty(environment) && environment.Equals("production") && !_fileName.IsValid())
        {
            StateText = Resources.ViewModels.SolubleViewModel.TextFileNameInvalid;
            CloseButtonIsVisible = true;
            ProgressBarIsVisible = false;
            return false;
        }

        ProgressBarIsVisible = true;

        // One id is passed with every query of this run.
        var gatheringEvent = Guid.NewGuid();
        // ContinueWith with an async lambda yields a task of a task, so the double await unwraps
        // first the continuation and then its bool result.
        return await await Task.Run(async () =>
        {
            _startDateTime = DateTime.UtcNow;

            // This is a deferred query, so Count and the foreach each run the platform filter
            // again.
            var queries = _osQueryConfiguration.Queries.Where(x =>
                x.AvailablePlatforms.Contains(_platformManager.GetPlatformName()));
            
            // Integer division: with 3 queries each adds 33, so the bar ends at 99; with 7 it ends
            // at 98. If no query matches the platform, nothing is gathered and the empty payload
            // ends as not sent.
            var percentageOfProgress = MaximumProgressBarValue / Math.Max(queries.Count(), 1);

            // Keyed by entity name; Add throws on a duplicate entity, and the catch below logs it,
            // keeping the first result.
            var queryResultDictionary = new Dictionary<string, OsQueryResult>();

            foreach (var query in queries)
            {
                try
                {
                    // If this or Add throws, the bar is not advanced for the query and its entity
                    // is absent from the payload.
                    var queryResult = await _osQueryService.GatherOsQueryAsync(gatheringEvent, query.SqlQuery);
                    queryResultDictionary.Add(query.Entity, queryResult);
                    ProgressBarValue += percentageOfProgress;

                    // On Windows, each NETWORKS row is matched by its IPADDRESS to an OS
                    // interface's unicast address; rows with no match or no address get no
                    // INTERFACE_TYPE.
                    if (_platformManager.IsWindows() && query.Entity.Equals("NETWORKS"))
                    {
                        foreach (var interfaceInfo in queryResult.Results)
                        {
                            interfaceInfo.TryGetValue("IPADDRESS", out var interfaceIpAddress);
                            var osInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x =>
                                x.GetIPProperties().UnicastAddresses.FirstOrDefault(y =>
                                    Equals(y.Address.ToString(), interfaceIpAddress)) != null);
                            if (osInterface != null)
                            {
                                // An exception here is caught by the outer catch after the result
                                // was already stored, so the rows done before it keep their type.
                                interfaceInfo["INTERFACE_TYPE"] =
                                    (await _networkCharacterizationService.GetInterfaceType(osInterface.Id))
                                    .ToString();
                            }
                        }
                    }

                    // On Linux, the DMI files are tested once per query, before the row loop;
                    // where a file is unreadable, the related fields are blanked.
                    if (_platformManager.IsLinux() && query.Entity.Equals("HARDWARE"))
                    {
                        bool isUniqueIdFileReadable =
                            IsFileReadable("/sys/devices/virtual/dmi/id/product_uuid");
                        bool isSerialNumberFileReadable =
                            IsFileReadable("/sys/devices/virtual/dmi/id/product_serial");

                        foreach (var hardwareInfo in queryResult.Results)
                        {
                            // Only keys already present are blanked; missing keys are not added.
                            if (!isUniqueIdFileReadable &&
                                hardwareInfo.TryGetValue("UNIQUE_ID", out var uniqueIdValue))
                            {
                                hardwareInfo["UNIQUE_ID"] = string.Empty;
                            }

                            // An unreadable serial file blanks both SERIAL_NUMBER and OS_VM.
                            if (!isSerialNumberFileReadable)
                            {
                                if (hardwareInfo.TryGetValue("SERIAL_NUMBER",
                                        out var serialNumberValue))
                                {
                                    hardwareInfo["SERIAL_NUMBER"] = string.Empty;
                                }
                                if (hardwareInfo.TryGetValue("OS_VM",
                                        out var virtualMachineValue))
                                {
                                    hardwareInfo["OS_VM"] = string.Empty;
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                }
            }

            // Holds only the queries that completed; an empty dictionary still goes on to be sent.
            return queryResultDictionary;
        }).ContinueWith(async task =>
        {
            // Taken before sending, so the gather window covers the queries only.
            _endDateTime = DateTime.UtcNow;
            _logger.LogInformation("OsQuery queries finished.");
            ProgressBarValue = 0;
            // Starts at once and ticks every 50 ms while the send is awaited, so the bar keeps
            // moving without real progress data.
            var timer = new Timer(timer_Tick, null, 0, 50);
            var fullPayload = new FullPayload
            {
                QueryResults = task.Result,
                GatherEvents = new GatherEvent
                {
                    GatherStartDateTime = _startDateTime,
                    GatherEndDateTime = _endDateTime
                }
            };

            // SendGatheredInfoAsync returns a result whose success flag alone decides the final
            // state.
            var sendResult = await _ingestionProcessor.SendGatheredInfoAsync(fullPayload, AvailableProcessorEnum.INTERACTIVE_ADD_TO_DATABASE);
            // Waits for a tick still running, so none moves the bar after it is pinned below.
            await timer.DisposeAsync();
            ProgressBarValue = MaximumProgressBarValue;
            CloseButtonIsVisible = true;
            SuccessfullySentPayload = sendResult.success;
            if (SuccessfullySentPayload)
            {
                StateText = Resources.ViewModels.SolubleViewModel.TextSuccess;
                // With WireGuard the window closes itself after 8 seconds; true is returned at
                // once, without waiting for that close.
                if (_fileName.UseWireGuard)
                {
                    ButtonText = Resources.ViewModels.SolubleViewModel.ContinueButton;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var closeDelay = TimeSpan.FromSeconds(8);
                            _logger.LogInformation($"Closing soluble window after {closeDelay.TotalSeconds} seconds");
                            await Task.Delay(closeDelay);
                            // Close is marshalled to the UI thread because this delay runs on a
                            // thread-pool task.
                            await Dispatcher.UIThread.InvokeAsync(() => SolubleWindow.Close());
                        }
                        catch (Exception ex)
                        {
                            _logger.LogException(ex);
                        }
                    });
                }
                return true;
            }
            else
            {
                StateText = Resources.ViewModels.SolubleViewModel.TextFail;
                return false;
            }
        });
    }

    /// <summary>
    /// Adds one per tick and wraps: when the value reaches 101, it resets to 0, so at 50 ms a full
    /// sweep from 0 to 100 takes about five seconds.
    /// </summary>
    void timer_Tick(object state)
    {
        const int increase = 1;

        ProgressBarValue += increase;

        if (ProgressBarValue >= MaximumProgressBarValue + increase)
        {
            ProgressBarValue = 0;
        }
    }

    /// <summary>
    /// Writes the user action to the log before closing the assigned window.
    /// </summary>
    public void CloseCommand()
    {
        _logger.LogInformation("UserAction: Closing soluble window");
        SolubleWindow.Close();
    }

    /// <summary>
    /// Reads the whole file to test access; any exception gives false unless throwIfFails is set,
    /// in which case the original exception is rethrown.
    /// </summary>
    static bool IsFileReadable(string filePath, bool throwIfFails = false)
    {
        try
        {
            File.ReadAllText(filePath);
            return true;
        }
        catch
        {
            if (throwIfFails)
            {
                throw;
            }

            return false;
        }
    }

    /// <summary>
    /// The token comes from the source created in the constructor; once that source is cancelled, a
    /// later start's delay ends at once and the long-wait text is not shown.
    /// </summary>
    private void OnSystemUpdatesGatherStart(CancellationToken token)
    {
        StateText = Resources.ViewModels.SolubleViewModel.TextGatherSystemInfo;

        // Start task that will notify user after set amount of time.
        _ = Task.Run(async () =>
        {
            try
            {
                // If the end callback cancels within 45 seconds, this throws and the long-wait
                // text is skipped.
                await Task.Delay(TimeSpan.FromSeconds(45), token);
                StateText = Resources.ViewModels.SolubleViewModel.TextGatherTakingLong;
            }
            catch (TaskCanceledException)
            {
                // Thrown after cancellation token triggers.
            }
        });
    }

    /// <summary>
    /// Cancels the pending 45-second delay; the finally block switches the text to the ingest stage
    /// even if Cancel throws.
    /// </summary>
    private void OnSystemUpdatesGatherEnd(CancellationTokenSource tokenSource)
    {
        try
        {
            if (tokenSource.Token.CanBeCanceled)
            {
                tokenSource.Cancel();
            }
        }
        finally
        {
            StateText = Resources.ViewModels.SolubleViewModel.TextIngest;
        }
    }
}
