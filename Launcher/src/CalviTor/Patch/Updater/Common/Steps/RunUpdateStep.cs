/*
 * Runs the whole update of the application folder. It fetches the remote index once and takes its
 * latest build version as the target, then, for up to three attempts, reads the local build
 * manifest, computes an update plan, applies it and verifies the files on disk. Listeners get an
 * UpdateStartedMessage before the first attempt and, on success or once the attempt limit is
 * reached, one UpdateFinishedMessage with the outcome. A failed attempt deletes the local manifest
 * and waits two seconds before the next try. A failure before the loop throws PatcherException and
 * sends neither message.
 */
using Launcher.UI.Messages;
using Launcher.UI.Steps.Exceptions;
using CalviTor.Patch.Core;
using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Updater.Configurations;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Updater.Common.Steps
{
    using Logger = CalviTor.Patch.Core.Loggers.SynchronizedLogger<RunUpdateStep>;

    /// <summary>
    /// Core logic: fetch manifest, calculate plan, apply updates.
    /// Retries automatically on failure up to <see cref="MaxUpdateAttempts"/> times.
    /// </summary>
    public class RunUpdateStep : IProcessingStep
    {
        /// <summary>
        /// This count includes the first try, so a value of 3 allows at most two retries.
        /// </summary>
        private const int MaxUpdateAttempts = 3;
        /// <summary>
        /// The pause between attempts. Task.Delay receives the cancellation token, so cancelling
        /// during the wait ends the step with an exception.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Services are looked up once in the constructor and reused on every attempt.
        /// </summary>
        private readonly UpdaterRuntimeContext _context;
        private readonly IManifestProcessor _manifestProcessor;
        private readonly IUpdateProcessor _updateProcessor;
        private readonly IVersionService _versionService;
        private readonly IUpdatePolicy _updatePolicy;
        private readonly IUpdaterPathService _pathService;

        public RunUpdateStep(UpdaterRuntimeContext context)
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
            await RunUpdaterPipelineAsync(token);
        }

        private async Task RunUpdaterPipelineAsync(CancellationToken token)
        {
            // Fetch the index manifest once — all attempts use the same remote state.
            var appSubfolderName     = PathConstants.AppFolderName;
            // The local manifest path stays the same for all attempts, and ShouldRetryAsync
            // deletes the file at this path after each failure.
            var applicationFolderPath = _pathService.GetApplicationSubfolderPath(appSubfolderName);
            var localManifestPath     = applicationFolderPath.Combine(PathConstants.BuildManifestFileName);

            var indexManifestResult = await _manifestProcessor.FetchIndexAsync(token);
            // The configuration is read here only to show the remote URL in the log. The exception
            // stops the step before any UI message is sent.
            if (indexManifestResult.IsError)
            {
                var configuration = _context.GetService<IConfigurationService>().GetConfiguration<UpdaterConfiguration>();
                Logger.Error($"Cannot fetch the Index Manifest from [{configuration.Value.RemoteConfiguration?.RemoteWorkspaceUrl}]");
                throw new PatcherException("Server unreachable", "The index manifest could not be retrieved from the server. Please check your network connection.");
            }

            // Without a target version no plan can be computed, so the step stops here.
            var targetVersion = GetTargetVersion(indexManifestResult);
            if (!targetVersion.HasValue)
            {
                Logger.Error("Cannot find a proper Target version in the Index Manifest");
                throw new PatcherException("Target version not found", "No valid target version was found in the server index. Please contact your administrator.");
            }

            RaiseUpdateStarted();

            // This is only a placeholder. The loop always runs at least once, and every branch
            // that leaves it assigns a real result first.
            Result<UpdateProcessingResult, UpdateProcessorError> updateResult = UpdateProcessorError.InternalError;

            // ── Retry loop ─────────────────────────────────────────────────────
            for (int attempt = 1; attempt <= MaxUpdateAttempts; attempt++)
            {
                // Cancellation is checked at the start of each attempt as well as during the retry
                // delay.
                token.ThrowIfCancellationRequested();

                // The manifest is read again on every attempt because a failed attempt deletes it.
                // When no manifest is found, LocalVersion is None.
                var localManifestOptional = _manifestProcessor.GetLocalBuildManifest(localManifestPath);
                var localVersion = localManifestOptional.HasValue
                    ? Optional<IVersion>.Some(_versionService.Parse(localManifestOptional.Value.BuildVersion))
                    : Optional<IVersion>.None();

                // Every attempt uses the same option values except LocalVersion, which follows the
                // manifest just read.
                var options = new UpdateProcessorOptions
                {
                    LocalVersion                      = localVersion,
                    TargetVersion                     = targetVersion.Value,
                    SkipPatches                       = false,
                    ApplicationSubfolderName          = appSubfolderName,
                    ReuseAlreadyExistingFiles         = true,
                    MaximumAmountOfPatchesBeforeSkipping = 0,
                    DeleteFilesNotContainedInTargetVersion   = true,
                    SkipPatchesIfTheirSizeIsBiggerThanRepair = true
                };

                Logger.Info($"Update attempt [{attempt}/{MaxUpdateAttempts}] — local: [{localVersion}]  remote: [{targetVersion}]");

                // The plan is always computed from the index fetched before the loop, so every
                // attempt aims at the same remote state.
                var updatePlanResult = _updatePolicy.CalculatePlan(indexManifestResult, options);
                if (updatePlanResult.IsError)
                {
                    Logger.Error("The Update plan cannot be calculated!");
                    updateResult = UpdateProcessorError.InternalError;

                    // On attempt 1 or 2 this waits two seconds and continues. On attempt 3
                    // ShouldRetryAsync returns false and the loop breaks with this error kept.
                    if (!await ShouldRetryAsync(attempt, localManifestPath, token))
                        break;
                    continue;
                }

                var updatePlan = updatePlanResult.Ok;
                Logger.Info($"Update plan calculated: [{updatePlan.Operations.Count}] operations needed");

                // On error, updateResult keeps the processor's own error, which becomes the final
                // result if this was the last attempt.
                updateResult = await _updateProcessor.UpdateAsync(options, updatePlan, token);

                if (updateResult.IsError)
                {
                    Logger.Warning($"Update plan failed on attempt [{attempt}/{MaxUpdateAttempts}]!");

                    if (!await ShouldRetryAsync(attempt, localManifestPath, token))
                        break;
                    continue;
                }

                // ── Success: verify on-disk integrity before declaring done ──
                Logger.Info("Update plan applied — verifying installation integrity…");
                // A successful update is not accepted on its own. The files in the application
                // folder are checked against the target version, and a mismatch counts as a failed
                // attempt.
                var intact = await InstallationVerifier.VerifyAsync(
                    _manifestProcessor, applicationFolderPath, targetVersion.Value, token);

                if (intact)
                {
                    Logger.Info("Update successfully applied and verified!");
                    RaiseUpdateFinished(updateResult);
                    return;   // ── Only exit point indicating full success ──
                }

                Logger.Error($"Update reported success but failed verification on attempt [{attempt}/{MaxUpdateAttempts}].");
                // The processor's success result is overwritten, so a verification failure on the
                // last attempt is reported as InternalError.
                updateResult = UpdateProcessorError.InternalError;

                // No continue is needed because this is the last statement in the loop body.
                if (!await ShouldRetryAsync(attempt, localManifestPath, token))
                    break;
            }

            // ── All attempts exhausted ─────────────────────────────────────────
            Logger.Error($"Update failed after [{MaxUpdateAttempts}] attempt(s) — flagged as failed.");
            // Reached only through a break on the last attempt, and updateResult then holds the last error.
            RaiseUpdateFinished(updateResult);
        }

        /// <summary>
        /// Clears the cached local manifest, waits, and returns true if another
        /// attempt should be made; returns false when the limit is reached.
        /// </summary>
        private async Task<bool> ShouldRetryAsync(int attempt, AbsolutePath localManifestPath, CancellationToken token)
        {
            _manifestProcessor.DeleteLocalBuildManifest(localManifestPath);

            // The manifest is deleted before this check, so the last failed attempt also has its
            // manifest deleted.
            if (attempt >= MaxUpdateAttempts)
                return false;

            Logger.Info($"Retrying update in {RetryDelay.TotalSeconds:0}s (attempt {attempt + 1}/{MaxUpdateAttempts})…");
            await Task.Delay(RetryDelay, token);
            return true;
        }

        // ── UI notification helpers ────────────────────────────────────────────

        private void RaiseUpdateStarted()
        {
            MessageBase.Broadcast(new UpdateStartedMessage());
        }

        private void RaiseUpdateFinished(Result<UpdateProcessingResult, UpdateProcessorError> result)
        {
            // The result is sent as it is, so listeners tell success from failure by the Result's
            // error state.
            MessageBase.Broadcast(new UpdateFinishedMessage { result = result });
        }

        private Optional<IVersion> GetTargetVersion(IndexManifest indexManifest)
        {
            // Asks the index for its last build version through the version service. A None here
            // stops the pipeline before any attempt.
            return indexManifest.GetLastBuildVersion(_versionService);
        }
    }
}
