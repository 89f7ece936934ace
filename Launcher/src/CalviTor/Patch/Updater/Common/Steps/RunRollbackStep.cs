/*
 * Rolls the installed application back to the build that comes before the locally installed one in
 * the remote index. The installed version is read from the local build manifest in the app folder,
 * the remote index manifest is fetched, and the index is asked for the previous build version.
 * Those versions go into an options object, which the update policy turns into a plan and the
 * update processor then applies. The UI learns the progress and outcome through broadcast started
 * and finished messages. A missing local install, an unreachable index or a missing previous
 * version ends the step with a PatcherException instead.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Launcher.UI.Messages;
using Launcher.UI.Steps.Exceptions;
using CalviTor.Patch.Core;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Updater.Configurations;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Updater.Common.Steps
{
    /// <summary>
    /// Processing step that resolves every service it needs from the runtime context once, at
    /// construction, and reuses them for the whole pipeline.
    /// </summary>
    public class RunRollbackStep : IProcessingStep
    {
        private readonly UpdaterRuntimeContext              _context;
        private readonly IManifestProcessor                 _manifestProcessor;
        private readonly IUpdateProcessor                   _updateProcessor;
        private readonly IVersionService                    _versionService;
        private readonly IUpdatePolicy                      _updatePolicy;
        private readonly IUpdaterPathService                _pathService;

        public RunRollbackStep(UpdaterRuntimeContext context)
        {
            _context         = context;
            _updateProcessor = context.GetService<IUpdateProcessor>();
            _manifestProcessor = context.GetService<IManifestProcessor>();
            _versionService    = context.GetService<IVersionService>();
            _updatePolicy      = context.GetService<IUpdatePolicy>();
            _pathService       = context.GetService<IUpdaterPathService>();
        }

        public async Task ExecuteAsync(CancellationToken token)
        {
            await RunRollbackPipelineAsync(token);
        }

        private async Task RunRollbackPipelineAsync(CancellationToken token)
        {
            // Determine current locally installed version
            var appFolder          = PathConstants.AppFolderName;
            // The build manifest is looked up inside the app subfolder resolved by the path
            // service, not next to the updater.
            var appFolderPath      = _pathService.GetApplicationSubfolderPath(appFolder);
            var localBuildManifest = _manifestProcessor.GetLocalBuildManifest(appFolderPath.Combine(PathConstants.BuildManifestFileName));
            // Without a local build manifest the version stays None, and GetTargetVersion then
            // stops the step with the "Not installed" exception.
            var localVersion = localBuildManifest.HasValue
                ? Optional<IVersion>.Some(_versionService.Parse(localBuildManifest.Value.BuildVersion))
                : Optional<IVersion>.None();

            // Fetch the remote index manifest
            var indexResult = await _manifestProcessor.FetchIndexAsync(token);

            // An index fetch failure is fatal here. The configured remote workspace URL is logged,
            // and the null-conditional logs empty brackets when no remote configuration exists. No
            // started or finished message is broadcast before the throw.
            if (indexResult.IsError)
            {
                var configuration = _context.GetService<IConfigurationService>().GetConfiguration<UpdaterConfiguration>();
                SynchronizedLogger<RunRollbackStep>.Error($"Cannot fetch the Index Manifest from [{configuration.Value.RemoteConfiguration?.RemoteWorkspaceUrl}]");
                throw new PatcherException("Server unreachable",
                    "The index manifest could not be retrieved from the server. Please check your network connection.");
            }

            // Throws instead of returning when no rollback target exists, so targetVersion.Value
            // below is always present.
            var targetVersion = GetTargetVersion(indexResult, localVersion);

            // The local version goes in as an Optional, because the policy and processor receive
            // it that way. Files missing from the target build are removed and existing files are
            // reused, so the folder is brought to the older build's contents rather than rebuilt
            // from scratch.
            var options = new UpdateProcessorOptions
            {
                LocalVersion                                = localVersion,
                TargetVersion                               = targetVersion.Value,
                SkipPatches                                 = false,
                ApplicationSubfolderName                    = appFolder,
                ReuseAlreadyExistingFiles                   = true,
                MaximumAmountOfPatchesBeforeSkipping        = 0,
                DeleteFilesNotContainedInTargetVersion      = true,
                SkipPatchesIfTheirSizeIsBiggerThanRepair    = true
            };

            SynchronizedLogger<RunRollbackStep>.Info($"Rollback — local version: [{localVersion}]  rolling back to: [{targetVersion}]");

            // Plan the update
            var planResult = _updatePolicy.CalculatePlan(indexResult, options);

            // A planning failure does not throw. It broadcasts a finished message carrying the
            // Planning error, without a preceding started message, and ends the step.
            if (planResult.IsError)
            {
                SynchronizedLogger<RunRollbackStep>.Error("The rollback plan cannot be calculated!");
                RaiseRollbackFinished(UpdateProcessorError.Planning);
                return;
            }

            var plan = planResult.Ok;
            SynchronizedLogger<RunRollbackStep>.Info($"Rollback plan calculated: [{plan.Operations.Count}] operations needed");

            // The started message is sent only once a plan exists, right before the processor
            // begins applying it.
            RaiseRollbackStarted();
            var result = await _updateProcessor.UpdateAsync(options, plan, token);

            // The processor result is tested for success here and then forwarded unchanged in the
            // finished message.
            if (result)
                SynchronizedLogger<RunRollbackStep>.Info("Rollback successfully applied!");
            else
                SynchronizedLogger<RunRollbackStep>.Warning("Rollback failed!");

            RaiseRollbackFinished(result);
        }

        private void RaiseRollbackStarted()
        {
            MessageBase.Broadcast<UpdateStartedMessage>(new UpdateStartedMessage());
        }

        /// <summary>
        /// Accepts both the processor's full result and a bare UpdateProcessorError, as passed on
        /// the planning failure, so listeners get one message type for both outcomes.
        /// </summary>
        private void RaiseRollbackFinished(Result<UpdateProcessingResult, UpdateProcessorError> result)
        {
            MessageBase.Broadcast<UpdateFinishedMessage>(new UpdateFinishedMessage()
            {
                result = result
            });
        }

        /// <summary>
        /// Returns the index's previous build relative to the installed version. A result is
        /// guaranteed to hold a value, because each absent case throws a PatcherException.
        /// </summary>
        private Optional<IVersion> GetTargetVersion(IndexManifest indexManifest, Optional<IVersion> localVersion)
        {
            // The Optional is tested for presence through its boolean conversion. The same pattern
            // checks the lookup result below.
            if (!localVersion)
            {
                throw new PatcherException("Not installed", "Cannot roll back — no local version is installed.");
            }

            var targetVersion = indexManifest.GetPreviousBuildVersion(_versionService, localVersion.Value);
            if (!targetVersion)
            {
                throw new PatcherException("No previous version", "There is no previous version available to roll back to.");
            }

            return targetVersion;
        }
    }
}
