/*
 * The installed version is read from the local build manifest in the app subfolder. The remote
 * index is fetched, and the update policy plans the changes needed to reach that same version. The
 * update processor applies the plan, and the files on disk are then checked. The outcome reaches
 * the UI through broadcast start and finish messages. A missing installation or an unreachable
 * index throws PatcherException instead of producing a message.
 */
using CalviTor.Patch.Core;
using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Updater.Configurations;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Versioning;
using Launcher.UI.Messages;
using Launcher.UI.Steps.Exceptions;

namespace CalviTor.Patch.Updater.Common.Steps;

/// <summary>
/// Repairs the installation: re-verifies the currently installed build against its own Build Manifest
/// and re-fetches/fixes anything missing or corrupted, then verifies the result on disk.
/// </summary>
public class RunRepairStep : IProcessingStep
{
    private readonly UpdaterRuntimeContext _context;
    private readonly IManifestProcessor _manifestProcessor;
    private readonly IUpdateProcessor _updateProcessor;
    private readonly IVersionService _versionService;
    private readonly IUpdatePolicy _updatePolicy;
    private readonly IUpdaterPathService _pathService;

    /// <summary>
    /// Every service is resolved here, so the context must already have them registered when the
    /// step is constructed.
    /// </summary>
    public RunRepairStep(UpdaterRuntimeContext context)
    {
        _context = context;
        _updateProcessor = context.GetService<IUpdateProcessor>();
        _manifestProcessor = context.GetService<IManifestProcessor>();
        _versionService = context.GetService<IVersionService>();
        _updatePolicy = context.GetService<IUpdatePolicy>();
        _pathService = context.GetService<IUpdaterPathService>();
    }

    public async Task ExecuteAsync(CancellationToken token)
    {
        await RunRepairPipelineAsync(token);
    }

    private async Task RunRepairPipelineAsync(CancellationToken token)
    {
        var appSubfolder = PathConstants.AppFolderName;
        var appFolder    = _pathService.GetApplicationSubfolderPath(appSubfolder);

        // The build manifest file sits inside the app folder; if it is absent there is nothing to
        // repair, so the step throws.
        var localMaybe = _manifestProcessor.GetLocalBuildManifest(appFolder.Combine(PathConstants.BuildManifestFileName));
        if (!localMaybe.HasValue)
        {
            throw new PatcherException("Not installed", "Cannot repair — no local version is installed.");
        }

        // The target equals the installed version, so a repair restores the same build rather than
        // upgrading.
        var targetVersion = _versionService.Parse(localMaybe.Value.BuildVersion);

        // Fetch the index manifest (contains target file manifests).
        var indexResult = await _manifestProcessor.FetchIndexAsync(token);
        if (indexResult.IsError)
        {
            // The configuration is read only to put the workspace URL in the log; if
            // RemoteConfiguration is null the URL shows empty.
            var configurationService = _context.GetService<IConfigurationService>();
            var config = configurationService.GetConfiguration<UpdaterConfiguration>();
            SynchronizedLogger<RunRepairStep>.Error(
                $"Cannot fetch the Index Manifest from [{config.Value.RemoteConfiguration?.RemoteWorkspaceUrl}]");
            throw new PatcherException(
                "Server unreachable",
                "The index manifest could not be retrieved from the server. Please check your network connection.");
        }

        // LocalVersion is None even though a version was just read. Files that already match are
        // reused, and files absent from the target version are deleted.
        var processorOptions = new UpdateProcessorOptions
        {
            LocalVersion                                       = Optional<IVersion>.None(),
            TargetVersion                                      = targetVersion,
            SkipPatches                                        = false,
            ApplicationSubfolderName                           = appSubfolder,
            ReuseAlreadyExistingFiles                          = true,
            MaximumAmountOfPatchesBeforeSkipping               = 0,
            DeleteFilesNotContainedInTargetVersion             = true,
            SkipPatchesIfTheirSizeIsBiggerThanRepair           = true
        };

        SynchronizedLogger<RunRepairStep>.Info(
            $"Repair — verifying and restoring installed version [{targetVersion}]");

        // The index result is passed whole, after its error case was already handled above.
        var result = _updatePolicy.CalculatePlan(indexResult, processorOptions);

        if (result.IsError)
        {
            SynchronizedLogger<RunRepairStep>.Error("The repair plan cannot be calculated!");
            // A planning failure sends only a finished message, with no started message before it.
            RaiseRepairFinished(UpdateProcessorError.Planning);
            return;
        }

        var plan = result.Ok;

        SynchronizedLogger<RunRepairStep>.Info(
            $"Repair plan calculated: [{plan.Operations.Count}] operations needed");

        // The started message is broadcast only once a plan exists.
        RaiseRepairStarted();

        var repairResult = await _updateProcessor.UpdateAsync(processorOptions, plan, token);

        if (repairResult.IsError)
        {
            SynchronizedLogger<RunRepairStep>.Warning("Repair failed!");
            // The processor's own error result is forwarded unchanged.
            RaiseRepairFinished(repairResult);
            return;
        }

        // Verification fetches the target build manifest again; if that fetch fails, it still
        // reports success.
        var verified = await InstallationVerifier.VerifyAsync(_manifestProcessor, appFolder, targetVersion, token);
        if (!verified)
        {
            SynchronizedLogger<RunRepairStep>.Error("Repair applied but verification still reports problems.");
            // A failed verification is reported as UpdateProcessorFailed even though the processor
            // itself succeeded.
            RaiseRepairFinished(UpdateProcessorError.UpdateProcessorFailed);
            return;
        }

        SynchronizedLogger<RunRepairStep>.Info("Repair successfully applied and verified!");
        // On success the finished message carries the processor's result.
        RaiseRepairFinished(repairResult);
    }

    private void RaiseRepairStarted()
    {
        MessageBase.Broadcast(new UpdateStartedMessage());
    }

    private void RaiseRepairFinished(Result<UpdateProcessingResult, UpdateProcessorError> result)
    {
        // UI listeners receive the result through the message's result field.
        MessageBase.Broadcast(new UpdateFinishedMessage { result = result });
    }
}
