/*
 * The view model behind the launcher window. It receives patcher messages, runs each handler on
 * the UI dispatcher, and turns the message data into bindable version, status, progress, error and
 * patch-note state. The commands forward to a PatcherRunner that the constructor creates and
 * initializes. Uninstall, repair and rollback go through a confirmation step that stores a pending
 * action until it is confirmed or cancelled. Handlers that change IsUpdating, IsLoading,
 * LocalVersionFound, UpdateAvailable or RollbackTargetVersion call NotifyCanExecuteChanged,
 * because command CanExecute guards are only re-queried when told.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using static Launcher.UI.Core.Messenger;
using Launcher.UI.Messages;
using Launcher.UI.Models;
using Application = System.Windows.Application;
using Launcher.UI.Core;

namespace Launcher.UI.ViewModels;

public partial class MainViewModel : ObservableObject,
    IRecipient<UpdateCheckFinishedMessage>,
    IRecipient<UpdateStartedMessage>,
    IRecipient<UpdateProgressMessage>,
    IRecipient<UpdateFinishedMessage>,
    IRecipient<ServerConnectionChangedMessage>,
    IRecipient<AppInitializedMessage>,
    IRecipient<LaunchAppMessage>,
    IRecipient<PatchNodeMessage>,
    IRecipient<ErrorMessage>
{
    /// <summary>
    /// Each [ObservableProperty] field generates a public PascalCase property that raises change
    /// notification, and the code below always assigns through those generated properties.
    /// </summary>
    [ObservableProperty]
    private string _serverStatus = "CONNECTING…";

    [ObservableProperty]
    private bool _serverConnected = false;

    [ObservableProperty]
    private string _localVersion = "Checking...";

    [ObservableProperty]
    private bool _localVersionFound = false;

    /// <summary>
    /// Holds "-1" until an update check reports the server version.
    /// </summary>
    [ObservableProperty]
    private string _remoteVersion = "-1";

    [ObservableProperty]
    private bool _updateAvailable = false;

    /// <summary>
    /// An empty value means there is no rollback target, which disables Rollback through
    /// CanRollback.
    /// </summary>
    [ObservableProperty]
    private string _rollbackTargetVersion = string.Empty;

    [ObservableProperty]
    private bool _isUpdating = false;

    /// <summary>
    /// Set to -1 when an update starts and before the first progress report, and forced to 100 on
    /// success.
    /// </summary>
    [ObservableProperty]
    private double _updateProgress = 0.0;

    /// <summary>
    /// Changes to "INSTALLING" once reported progress reaches 100.
    /// </summary>
    [ObservableProperty]
    private string _updatePhase = "DOWNLOADING";

    [ObservableProperty]
    private string _downloadSizeText = string.Empty;

    [ObservableProperty]
    private string _speedText = string.Empty;

    [ObservableProperty]
    private string _etaText = string.Empty;

    /// <summary>
    /// Blocks update, launch and maintenance commands while true, and is cleared by a finished
    /// update check or by any error.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading = false;

    [ObservableProperty]
    private string _loadingMessage = "Initializing…";

    [ObservableProperty]
    private string _statusText = "Initializing...";

    [ObservableProperty]
    private bool _isSelfUpdating = false;

    [ObservableProperty]
    private bool _errorVisible = false;

    [ObservableProperty]
    private string _errorTitle = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _confirmVisible = false;

    [ObservableProperty]
    private string _confirmTitle = string.Empty;

    [ObservableProperty]
    private string _confirmMessage = string.Empty;

    /// <summary>
    /// The action that runs if the user confirms the dialog, or null when no confirmation is
    /// pending.
    /// </summary>
    private Action? _pendingConfirmedAction;

    [ObservableProperty]
    private bool _isAdvancedMenuOpen = false;

    public string LauncherVersion { get; } =
        "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>
    /// Filled in the reverse of the order received in PatchNodeMessage.
    /// </summary>
    public ObservableCollection<PatchNoteEntry> PatchNotes { get; } = new();

    private readonly PatcherRunner _patcherRunner;

    public MainViewModel()
    {
        // Registration happens before the runner is created and RunInit starts, so messages sent
        // during initialization can reach the handlers below.
        Messenger.RegisterAll(this);
        _patcherRunner = new PatcherRunner();
        _patcherRunner.RunInit();
    }

    /// <summary>
    /// The toolkit generates StartUpdateCommand from this method, and its guard is re-checked only
    /// when NotifyCanExecuteChanged is called.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartUpdate))]
    private void StartUpdate() => _patcherRunner.RunUpdate();

    /// <summary>
    /// For example, with an update available and no update or load running, this returns true.
    /// </summary>
    private bool CanStartUpdate() => UpdateAvailable && !IsUpdating && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanCancelUpdate))]
    private void CancelUpdate() => _patcherRunner.CancelUpdate();

    private bool CanCancelUpdate() => IsUpdating;

    [RelayCommand(CanExecute = nameof(CanLaunchApp))]
    private void LaunchApp() => _patcherRunner.RunApp();

    /// <summary>
    /// Launching needs an installed local version in addition to an idle state.
    /// </summary>
    private bool CanLaunchApp() => !IsUpdating && !IsLoading && LocalVersionFound;

    [RelayCommand]
    private void ToggleAdvancedMenu() => IsAdvancedMenuOpen = !IsAdvancedMenuOpen;

    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private void Uninstall()
    {
        IsAdvancedMenuOpen = false;
        // Nothing is deleted here; the runner call waits in the pending action until ConfirmAction
        // runs it.
        ShowConfirm("Uninstall application",
            "This will delete all local application files. You can re-install at any time. Continue?",
            () => _patcherRunner.RunUninstall());
    }
    private bool CanUninstall() => !IsUpdating && !IsLoading && LocalVersionFound;

    [RelayCommand(CanExecute = nameof(CanRepair))]
    private void Repair()
    {
        IsAdvancedMenuOpen = false;
        ShowConfirm("Repair installation",
            "This will verify all application files and re-download any damaged ones. Continue?",
            () => _patcherRunner.RunRepair());
    }
    private bool CanRepair() => LocalVersionFound && !IsUpdating && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRollback))]
    private void Rollback()
    {
        IsAdvancedMenuOpen = false;
        // With target "1.4.0" the prompt reads "This will revert the application to 1.4.0.
        // Continue?"; with no target the version part is left out.
        string detail = RollbackTargetVersion.Length > 0
            ? " to " + RollbackTargetVersion
            : string.Empty;
        ShowConfirm("Roll back",
            "This will revert the application" + detail + ". Continue?",
            () => _patcherRunner.RunRollback());
    }
    /// <summary>
    /// Rollback is also disabled while an update is available.
    /// </summary>
    private bool CanRollback() => LocalVersionFound && !IsUpdating && !IsLoading
        && !UpdateAvailable && RollbackTargetVersion.Length > 0;

    [RelayCommand]
    private void ConfirmAction()
    {
        // The dialog is hidden before the action runs, so anything the action shows is not covered
        // by it.
        ConfirmVisible = false;
        _pendingConfirmedAction?.Invoke();
        _pendingConfirmedAction = null;
    }

    [RelayCommand]
    private void CancelConfirm()
    {
        ConfirmVisible = false;
        // Dropping the pending action means a later confirmation cannot run this cancelled
        // operation.
        _pendingConfirmedAction = null;
    }

    [RelayCommand]
    private void OpenLogs()
    {
        try
        {
            // The logs folder sits beside the executable and is created if absent, so Explorer
            // opens an existing folder.
            string logsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            if (!Directory.Exists(logsDir)) Directory.CreateDirectory(logsDir);

            Process.Start(new ProcessStartInfo("explorer.exe", logsDir)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            OnShowError("Cannot open logs folder", ex.Message);
        }
    }

    [RelayCommand]
    private void OpenHelp()
    {
        string helpFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help.pdf");
        // Checking for the file first lets a missing help file produce its own message with the
        // full path.
        if (!File.Exists(helpFile))
        {
            OnShowError("Help file not found", "The help file is missing: " + helpFile);
            return;
        }

        try
        {
            // Shell execution opens the PDF with the system's default handler.
            Process.Start(new ProcessStartInfo(helpFile) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            OnShowError("Cannot open help", ex.Message);
        }
    }
    
    [RelayCommand]
    private void OpenAppFolder()
    {
        try
        {
            // The runner supplies the application's install folder, which is created if absent
            // before Explorer opens it.
            string appDir = _patcherRunner.GetAppFolderPath();
            if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);

            Process.Start(new ProcessStartInfo("explorer.exe", appDir)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            OnShowError("Cannot open app folder", ex.Message);
        }
    }

    [RelayCommand]
    private void DismissError()
    {
        ErrorVisible = false;
    }

    [RelayCommand]
    private void CloseApp()
    {
        Application.Current.Shutdown();
    }

    public void Receive(AppInitializedMessage message)
    {
        // Dispatcher.Invoke runs the update on the UI thread and blocks the sending thread until
        // it completes.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            LocalVersion = message.localVersion;
            LocalVersionFound = message.localVersionFound;
            StatusText = "Application initialized.";
            UninstallCommand.NotifyCanExecuteChanged();
            LaunchAppCommand.NotifyCanExecuteChanged();
            RollbackCommand.NotifyCanExecuteChanged();
            RepairCommand.NotifyCanExecuteChanged();
        });
    }

    public void Receive(ServerConnectionChangedMessage message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ServerStatus = message.isConnected ? "CONNECTED" : "NOT CONNECTED";
            ServerConnected = message.isConnected;
            // The status text changes only on disconnect, so reconnecting leaves the previous text
            // in place.
            if (!message.isConnected)
                StatusText = "No connection to server";
        });
    }

    public void Receive(UpdateCheckFinishedMessage message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // A finished check ends loading and supplies both versions, the update flag and the
            // previous version used as the rollback target.
            IsLoading = false;
            LocalVersion = message.LocalVersion;
            RemoteVersion = message.RemoteVersion;
            UpdateAvailable = message.NeedsUpdate;
            RollbackTargetVersion = message.PreviousVersion;
            StatusText = message.NeedsUpdate
                ? "Update available: " + RemoteVersion
                : "Application is up to date.";
            StartUpdateCommand.NotifyCanExecuteChanged();
            LaunchAppCommand.NotifyCanExecuteChanged();
            UninstallCommand.NotifyCanExecuteChanged();
            RollbackCommand.NotifyCanExecuteChanged();
            RepairCommand.NotifyCanExecuteChanged();
        });
    }

    public void Receive(UpdateStartedMessage message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            IsUpdating = true;
            // Progress and the size, speed and time fields are reset so figures from an earlier
            // run do not show.
            UpdateProgress = -1;
            UpdatePhase = "DOWNLOADING";
            DownloadSizeText = string.Empty;
            SpeedText = string.Empty;
            EtaText = string.Empty;
            StatusText = "Preparing update…";
            CancelUpdateCommand.NotifyCanExecuteChanged();
            StartUpdateCommand.NotifyCanExecuteChanged();
            LaunchAppCommand.NotifyCanExecuteChanged();
            UninstallCommand.NotifyCanExecuteChanged();
            RollbackCommand.NotifyCanExecuteChanged();
            RepairCommand.NotifyCanExecuteChanged();
        });
    }

    public void Receive(UpdateProgressMessage message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            UpdateProgress = message.Percent;
            // With zero downloaded bytes the size text stays empty instead of reading "0 KB".
            DownloadSizeText = message.DownloadedBytes > 0
                ? FormatBytes(message.DownloadedBytes)
                : string.Empty;
            SpeedText = FormatSpeed(message.SpeedBytesPerSecond);
            EtaText = FormatEta(message.EtaSeconds);
            // For example, 42.6 percent at 2,097,152 bytes per second gives "Downloading… 43%  ·
            // 2.0 MB/s", while 100 or more switches to installing.
            UpdatePhase = UpdateProgress >= 100 ? "INSTALLING" : "DOWNLOADING";
            StatusText = UpdateProgress >= 100
                ? "Installing…"
                : $"Downloading… {UpdateProgress:F0}%" +
                  (SpeedText.Length > 0 ? "  ·  " + SpeedText : string.Empty);
        });
    }

    public void Receive(UpdateFinishedMessage message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // A cancelled update resets the display and returns without showing an error.
            if (message.IsCancelled)
            {
                IsUpdating = false;
                DownloadSizeText = string.Empty;
                SpeedText = string.Empty;
                EtaText = string.Empty;
                StatusText = "Update cancelled.";
                CancelUpdateCommand.NotifyCanExecuteChanged();
                StartUpdateCommand.NotifyCanExecuteChanged();
                LaunchAppCommand.NotifyCanExecuteChanged();
                UninstallCommand.NotifyCanExecuteChanged();
                RollbackCommand.NotifyCanExecuteChanged();
                RepairCommand.NotifyCanExecuteChanged();
                return;
            }

            // On failure the error dialog is shown, and OnShowError clears IsUpdating again and
            // re-notifies the commands.
            if (message.result.IsError)
            {
                IsUpdating = false;
                CancelUpdateCommand.NotifyCanExecuteChanged();
                StartUpdateCommand.NotifyCanExecuteChanged();
                LaunchAppCommand.NotifyCanExecuteChanged();
                UninstallCommand.NotifyCanExecuteChanged();
                RollbackCommand.NotifyCanExecuteChanged();
                RepairCommand.NotifyCanExecuteChanged();
                OnShowError("Update failed", "The update process could not be completed. Please check your connection or try a repair.");
                return;
            }

            UpdateProgress = 100;
            IsUpdating = false;
            UpdateAvailable = false;
            DownloadSizeText = string.Empty;
            SpeedText = string.Empty;
            EtaText = string.Empty;
            StatusText = "Update successfully installed.";
            // A fresh update check starts after a successful install.
            _patcherRunner.RunUpdateCheck();

            CancelUpdateCommand.NotifyCanExecuteChanged();
            StartUpdateCommand.NotifyCanExecuteChanged();
            LaunchAppCommand.NotifyCanExecuteChanged();
            UninstallCommand.NotifyCanExecuteChanged();
            RollbackCommand.NotifyCanExecuteChanged();
            RepairCommand.NotifyCanExecuteChanged();
        });
    }
    
    public void Receive(LaunchAppMessage message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Any LaunchAppMessage shows an error, whatever it contains.
            OnShowError("Multiple Applications", "Selecting between multiple applications is not yet supported in this version.");
        });
    }
    
    public void Receive(PatchNodeMessage message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // The list is cleared first, so each message replaces the patch notes instead of
            // appending.
            PatchNotes.Clear();
            foreach (PatchNoteEntry entry in message.patchNotes.patchNotes.AsEnumerable().Reverse())
            {
                PatchNotes.Add(entry);
            }
        });
    }

    public void Receive(ErrorMessage message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            OnShowError(message.Title, message.Body);
        });
    }
    
    /// <summary>
    /// Besides showing the dialog, this clears IsLoading and IsUpdating and re-notifies every
    /// guarded command, so controls become usable again after an error.
    /// </summary>
    private void OnShowError(string title, string body)
    {
        ErrorTitle = title;
        ErrorMessage = body;
        ErrorVisible = true;
        IsLoading = false;
        IsUpdating = false;
        CancelUpdateCommand.NotifyCanExecuteChanged();
        StartUpdateCommand.NotifyCanExecuteChanged();
        LaunchAppCommand.NotifyCanExecuteChanged();
        UninstallCommand.NotifyCanExecuteChanged();
        RollbackCommand.NotifyCanExecuteChanged();
        RepairCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A second call replaces any pending action that was not yet confirmed.
    /// </summary>
    private void ShowConfirm(string title, string message, Action action)
    {
        ConfirmTitle = title;
        ConfirmMessage = message;
        _pendingConfirmedAction = action;
        ConfirmVisible = true;
    }

    /// <summary>
    /// Uses binary units, so 1,572,864 gives "1.5 MB" and 1,536 gives "2 KB", while 500 rounds to
    /// "0 KB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576L)     return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes > 0L)              return $"{bytes / 1_024.0:F0} KB";
        return "0 KB";
    }

    /// <summary>
    /// Below 1,024 the raw byte count is shown, and zero or negative speed yields an empty string
    /// so the status line leaves the speed out.
    /// </summary>
    private static string FormatSpeed(long bps)
    {
        if (bps >= 1_048_576L) return $"{bps / 1_048_576.0:F1} MB/s";
        if (bps >= 1_024L)     return $"{bps / 1_024.0:F0} KB/s";
        if (bps > 0L)          return $"{bps} B/s";
        return string.Empty;
    }

    /// <summary>
    /// Larger units drop the smallest part, so 3,725 gives "1h 2m", 125 gives "2m 5s", and zero or
    /// negative gives an empty string.
    /// </summary>
    private static string FormatEta(int seconds)
    {
        if (seconds <= 0) return string.Empty;
        if (seconds >= 3600) return $"{seconds / 3600}h {(seconds % 3600) / 60}m";
        if (seconds >= 60)   return $"{seconds / 60}m {seconds % 60}s";
        return $"{seconds}s";
    }
}
