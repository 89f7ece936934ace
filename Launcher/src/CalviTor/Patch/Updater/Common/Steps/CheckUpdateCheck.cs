/*
 * Compares the locally installed build with the last build listed in the server's index manifest
 * and reports the result through broadcast messages. The check reads the local build manifest and
 * announces the local version. It then fetches the index, announces whether the server answered,
 * picks the target version, asks the update policy for a plan and broadcasts an
 * UpdateCheckFinishedMessage. An unreachable index or a missing target version throws a
 * PatcherException. A plan that cannot be calculated only reports failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Launcher.UI.Messages;
using CalviTor.Patch.Core;
using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Localization;
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Updater.Configurations;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.SelfUpdates;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Versioning;
using CalviTor.Patch.Updater.Common;
using Launcher.UI.Steps.Exceptions;
using IUpdaterPathService = CalviTor.Patch.Core.Updater.IO.Paths.IUpdaterPathService;

namespace CalviTor.Patch.Updater.Common.Steps
{
    public class CheckUpdateCheck : IProcessingStep
    {
        private readonly UpdaterRuntimeContext _context;
        private readonly IManifestProcessor _manifestProcessor;
        private readonly IUpdateProcessor _updateProcessor;
        private readonly IVersionService _versionService;
        private readonly ILocalizationService _localizationService;
        private readonly IUpdatePolicy _updatePolicy;
        private readonly IUpdaterPathService _pathService;

        /// <summary>
        /// Services are resolved once here, so the context must already hold them when the step is
        /// built; the UpdaterRuntimeContext constructor registers or resolves each of them.
        /// </summary>
        public CheckUpdateCheck(UpdaterRuntimeContext context)
        {
            _context = context;
            _updateProcessor = context.GetService<IUpdateProcessor>();
            _manifestProcessor = context.GetService<IManifestProcessor>();
            _versionService = context.GetService<IVersionService>();
            _localizationService = context.GetService<ILocalizationService>();
            _updatePolicy = context.GetService<IUpdatePolicy>();
            _pathService = context.GetService<IUpdaterPathService>();
        }

        public async Task ExecuteAsync(CancellationToken token)
        {
            await CheckForUpdatesAsync(token);
        }

        private async Task CheckForUpdatesAsync(CancellationToken token)
        {
            var appName = PathConstants.AppFolderName;
            var applicationPath = _pathService.GetApplicationSubfolderPath(appName);
            // An absent local manifest yields an empty Optional, which later counts as "no local
            // version" and forces needsUpdate to true.
            var localBuildManifest = _manifestProcessor.GetLocalBuildManifest(applicationPath.Combine(PathConstants.BuildManifestFileName));
            Optional<IVersion> localVersion = localBuildManifest.HasValue
                ? Optional<IVersion>.Some(_versionService.Parse(localBuildManifest.Value.BuildVersion))
                : Optional<IVersion>.None();
            
            // Sent before any network call, so the UI can show the local version, or the text
            // "None", even if fetching the index then fails.
            var appInitializedMessage = new AppInitializedMessage
            {
                localVersion = (localVersion.HasValue) ? localVersion.Value.ToString() : "None",
                localVersionFound = localVersion.HasValue
            };
            
            MessageBase.Broadcast<AppInitializedMessage>(appInitializedMessage);
            
            // On success this same result serves as the IndexManifest for the target version, the
            // plan and the previous-version lookup.
            var indexDownloadedResult = await _manifestProcessor.FetchIndexAsync(token);
            if (indexDownloadedResult.IsError)
            {
                var updaterConfig = _context.GetService<IConfigurationService>().GetConfiguration<UpdaterConfiguration>();
                // The ?. on RemoteConfiguration lets the log line still be written when no remote
                // configuration is set; the URL then appears empty.
                SynchronizedLogger<CheckUpdateCheck>.Error($"Cannot fetch the Index Manifest from [{updaterConfig.Value.RemoteConfiguration?.RemoteWorkspaceUrl}]");

                // Notify UI that connection failed
                MessageBase.Broadcast<ServerConnectionChangedMessage>(
                    new ServerConnectionChangedMessage { isConnected = false });

                throw new PatcherException("Server unreachable", "The index manifest could not be retrieved from the server. Please check your network connection.");
            }
            
            // Notify UI that connection succeeded
            MessageBase.Broadcast<ServerConnectionChangedMessage>(
                new ServerConnectionChangedMessage { isConnected = true });
            
            var targetVersion = GetTargetVersion(indexDownloadedResult);
            if (!targetVersion.HasValue)
            {
                SynchronizedLogger<CheckUpdateCheck>.Error("Cannot find a proper Target version in the Index Manifest");
                throw new PatcherException("Target version not found", "No valid target version was found in the server index. Please contact your administrator.");
            }

            var options = new UpdateProcessorOptions
            {
                LocalVersion = localVersion,
                TargetVersion = targetVersion.Value,
                SkipPatches = false,
                ApplicationSubfolderName = appName,
                ReuseAlreadyExistingFiles = true,
                MaximumAmountOfPatchesBeforeSkipping = 0,
                DeleteFilesNotContainedInTargetVersion = true,
                SkipPatchesIfTheirSizeIsBiggerThanRepair = true,
            };
            
            SynchronizedLogger<CheckUpdateCheck>.Info($"Local version: [{localVersion}]  Remote version: [{targetVersion}]");

            // Only IsError is read from the plan, so this step checks that an update path can be
            // computed without keeping or applying it.
            var planResult = _updatePolicy.CalculatePlan(indexDownloadedResult, options);
            if (planResult.IsError)
            {
                SynchronizedLogger<CheckUpdateCheck>.Error("The Update plan cannot be calculated!");
                // A plan failure does not throw: it reports Success false, and NeedsUpdate is then
                // forced to false.
                RaiseVersionCheckFinished(false, localVersion.ToString(), targetVersion.ToString(), false);
                return;
            }
            
            var manifest = (IndexManifest)indexDownloadedResult;
            // The previous build is looked up only when a local version exists; otherwise an empty
            // string is sent as PreviousVersion.
            var previousVersion = (localVersion.HasValue) ? manifest.GetPreviousBuildVersion(_versionService, localVersion.Value) : Optional<IVersion>.None();
            // For example, local 1.2.0 against target 1.3.0 gives true, equal versions give false,
            // and a missing local manifest always gives true.
            var needsUpdate = (!localVersion.HasValue || !localVersion.Value.IsEqual(targetVersion.Value));
            RaiseVersionCheckFinished(true, localVersion.ToString(), targetVersion.ToString(), needsUpdate, (previousVersion.HasValue) ? previousVersion.Value.ToString() : string.Empty);
        }

        /// <summary>
        /// NeedsUpdate is combined with success, so a failed check never asks for an update,
        /// whatever needsUpdate says.
        /// </summary>
        private void RaiseVersionCheckFinished(bool success, string localVersion, string targetVersion, bool needsUpdate, string previousVersion = "")
        {
            MessageBase.Broadcast<UpdateCheckFinishedMessage>(new UpdateCheckFinishedMessage
            {
                Success = success,
                LocalVersion = localVersion,
                RemoteVersion = targetVersion,
                NeedsUpdate = (success && needsUpdate),
                PreviousVersion = previousVersion
            });
        }

        private Optional<IVersion> GetTargetVersion(IndexManifest indexManifest)
        {
            return indexManifest.GetLastBuildVersion(_versionService);
        }
    }
}
