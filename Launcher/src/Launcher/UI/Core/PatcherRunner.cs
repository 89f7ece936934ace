/*
 * Drives the launcher's operations for the window. Each public call queues a worker task that
 * waits on a one-slot semaphore, runs its steps in order with a fresh cancellation token, and
 * turns failures and cancellation into broadcast messages instead of faulting the returned task.
 * Update, repair and rollback also start a reporter that samples the progress service twice a
 * second.
 */
namespace Launcher.UI.Core;

using System.Diagnostics;
using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Localization;
using CalviTor.Patch.Core.Plus;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Updater.Configurations;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Plus;
using CalviTor.Patch.Updater.Common;
using CalviTor.Patch.Updater.Common.Services.Processes.Privileges;
using CalviTor.Patch.Updater.Common.Services.Processes.Starters;
using CalviTor.Patch.Updater.Common.Steps;
using Launcher.UI.Messages;
using Launcher.UI.Steps;
using Launcher.UI.Steps.Exceptions;

/// <summary>
/// Runs the steps behind each button of the window. Every call returns at once and runs on a
/// worker, one operation at a time; the outcome reaches the window as messages.
/// </summary>
public class PatcherRunner
{
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(500);

    private readonly UpdaterRuntimeContext _context;
    /// <summary>
    /// Holds one slot, so a second operation waits until the first has finished and its reporter
    /// has stopped.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private CancellationTokenSource _cancellation = new();

    public PatcherRunner()
    {
        // Runs before the shared context is fetched and initialized; the application shuts that
        // same instance down on exit.
        StaticConfigurationsPlus.Initialize();
        _context = UpdaterRuntimeContext.Instance;
        _context.UseUpdaterPlusFeatures();
        _context.Initialize();
    }

    /// <summary>
    /// Steps run in this order; an exception from one skips the rest, so a failed configuration
    /// load stops everything after it.
    /// </summary>
    public Task RunInit() => Run(false,
        new ConfigurationLoadingStep(_context),
        new DeleteTemporaryFilesStep(_context),
        new GetPatchNotesStep(_context),
        new CheckPrerequisitesStep(_context),
        new RunSelfUpdateStep(_context),
        new CheckUpdateCheck(_context));

    public Task RunUpdate() => Run(true, new RunUpdateStep(_context));

    public Task RunUpdateCheck() => Run(false, new CheckUpdateCheck(_context));

    public Task RunRepair() => Run(true, new RunRepairStep(_context));

    public Task RunRollback() => Run(true, new RunRollbackStep(_context));

    public Task RunUninstall() => Run(false, new RunUninstallStep(_context));

    /// <summary>
    /// Goes through RunOperation so it shares the queue and error handling, and a missing
    /// application shows up as an error message.
    /// </summary>
    public Task RunApp() => RunOperation(false, _ =>
    {
        StartApplication();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Cancels the token of the running operation. Called while nothing runs, it cancels a spent
    /// source, and the next operation creates a fresh one, so the cancel is not carried forward.
    /// </summary>
    public void CancelUpdate()
    {
        _cancellation.Cancel();
    }

    public string GetAppFolderPath()
    {
        return GetAppFolder().ToString();
    }

    private Task Run(bool reportsProgress, params IProcessingStep[] steps)
    {
        return RunOperation(reportsProgress, async token =>
        {
            foreach (var step in steps)
            {
                await step.ExecuteAsync(token);
            }
        });
    }

    private Task RunOperation(bool reportsProgress, Func<CancellationToken, Task> operation)
    {
        // Task.Run returns at once; waiting for the lock happens on the worker.
        return Task.Run(async () =>
        {
            await _operationLock.WaitAsync();
            _cancellation = new CancellationTokenSource();
            using var reports = new CancellationTokenSource();
            var reporter = reportsProgress ? ReportProgressAsync(reports.Token) : Task.CompletedTask;
            try
            {
                await operation(_cancellation.Token);
            }
            catch (PatcherException e)
            {
                var localization = _context.GetService<ILocalizationService>();
                // Title and message go through localization before display.
                MessageBase.Broadcast(new ErrorMessage { Title = localization.GetText(e.Title), Body = localization.GetText(e.Message) });
            }
            catch (OperationCanceledException)
            {
                MessageBase.Broadcast(new UpdateFinishedMessage { IsCancelled = true });
            }
            catch (Exception e)
            {
                Logger.Error("The operation failed", e);
                MessageBase.Broadcast(new ErrorMessage { Body = e.Message });
            }
            finally
            {
                // Stop and await the reporter before releasing the lock, so no progress message
                // from this operation follows the next one's start.
                reports.Cancel();
                await reporter;
                _operationLock.Release();
            }
        });
    }

    /// <summary>
    /// Reports the progress service's state about twice a second once it has a maximum.
    /// </summary>
    private async Task ReportProgressAsync(CancellationToken token)
    {
        var progressService = _context.GetService<IProgressService>();
        // Resets to zero maximum so nothing is reported until a step sets a real maximum.
        progressService.Set(0, 0);
        var lastValue = 0d;
        var clock = Stopwatch.StartNew();
        using var timer = new PeriodicTimer(ProgressInterval);
        try
        {
            // Throws OperationCanceledException when the token is cancelled, which ends the loop
            // through the catch below.
            while (await timer.WaitForNextTickAsync(token))
            {
                var maximum = progressService.Maximum;
                // While skipping, the clock keeps running, so the first report's speed spans the
                // whole wait.
                if (maximum <= 0)
                {
                    continue;
                }

                var value = progressService.Value;
                // Example: value 3,000,000 after 2,000,000 half a second earlier gives 2,000,000
                // bytes per second; with maximum 10,000,000 that is 30 percent and an ETA of 3.5
                // truncated to 3 seconds.
                var speed = (value - lastValue) / clock.Elapsed.TotalSeconds;
                lastValue = value;
                clock.Restart();
                MessageBase.Broadcast(new UpdateProgressMessage
                {
                    Percent = value * 100 / maximum,
                    DownloadedBytes = (long)value,
                    TotalBytes = (long)maximum,
                    SpeedBytesPerSecond = (long)speed,
                    EtaSeconds = speed > 0 ? (int)((maximum - value) / speed) : 0
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Starts the default application, or the only one; several without a default are left to the
    /// window to choose from.
    /// </summary>
    private void StartApplication()
    {
        var configuration = _context.GetService<IConfigurationService>().GetConfiguration<UpdaterConfiguration>();
        var applications = configuration.Value.ApplicationsConfiguration?.Applications ?? new List<TargetApplication>();
        if (applications.Count == 0)
        {
            throw new PatcherException("No application", "No application is configured to start.");
        }

        // The first entry marked default wins; otherwise a lone entry is used; several without a
        // default leave application null.
        var application = applications.FirstOrDefault(candidate => candidate.IsDefault) ?? (applications.Count == 1 ? applications[0] : null);
        if (application == null)
        {
            MessageBase.Broadcast(new LaunchAppMessage());
            return;
        }

        var path = GetAppFolder().Combine(application.Path);
        new CrossPlatformPrivilegesSetter().SetExecutingPrivileges(path);
        // Null arguments are passed as an empty string.
        _context.GetService<IProcessStarter>().Start(path, application.Arguments ?? string.Empty);
    }

    private AbsolutePath GetAppFolder()
    {
        return _context.GetService<IUpdaterPathService>().GetApplicationSubfolderPath(PathConstants.AppFolderName);
    }
}
