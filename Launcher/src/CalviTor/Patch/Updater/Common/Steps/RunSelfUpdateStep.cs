/*
 * Brings the updater itself up to date with the remote self-update manifest. The local updater
 * manifest is read and the remote one fetched. An update is applied only when no local manifest
 * exists or the self-update processor reports that one is required. A failed remote fetch is
 * logged as a warning and the step returns normally, so it never blocks the steps that follow.
 * Started and finished messages are broadcast only around an actual update attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Launcher.UI.Messages;
using CalviTor.Patch.Core;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.Updater.Configurations;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.SelfUpdates;

namespace CalviTor.Patch.Updater.Common.Steps
{
    /// <summary>
    /// Processing step that keeps the context so the configuration service can be resolved lazily,
    /// only when the remote fetch fails.
    /// </summary>
    public class RunSelfUpdateStep : IProcessingStep
    {
        private readonly UpdaterRuntimeContext _context;
        private readonly IManifestProcessor _manifestProcessor;
        private readonly ISelfUpdateProcessor _selfUpdateProcessor;

        public RunSelfUpdateStep(UpdaterRuntimeContext context)
        {
            _context = context;
            _selfUpdateProcessor = context.GetService<ISelfUpdateProcessor>();
            _manifestProcessor = context.GetService<IManifestProcessor>();
        }

        public async Task ExecuteAsync(CancellationToken token)
        {
            await RunUpdaterPipelineAsync( _context, token);
        }

        private async Task RunUpdaterPipelineAsync(UpdaterRuntimeContext context, CancellationToken token)
        {
            // The manifest is located by its bare file name, unlike the rollback step, which
            // combines the build manifest name with the app folder path.
            var localSelfUpdateManifest = _manifestProcessor.GetLocalSelfUpdateManifest(PathConstants.UpdaterManifestFileName);
            var remoteSelfUpdateManifest = await _manifestProcessor.FetchSelfUpdateManifestAsync();

            // Unlike the rollback step's index fetch, a failure here is non-fatal and broadcasts
            // nothing.
            if (remoteSelfUpdateManifest.IsError)
            {
                var configuration = context.GetService<IConfigurationService>().GetConfiguration<UpdaterConfiguration>();
                Logger.Warning($"Cannot fetch the Self Update Manifest from [{configuration.Value.RemoteConfiguration?.RemoteWorkspaceUrl}]. Skipping...");
                return;
            }

            Logger.Info($"Local Updater version: [{(localSelfUpdateManifest.HasValue ? localSelfUpdateManifest.Value.Version : "none")}] - Remote Updater version: [{remoteSelfUpdateManifest.Ok.Version}]");
            // A missing local manifest always forces an update. The version comparison in
            // IsUpdateRequired is consulted only when a local manifest exists.
            if (localSelfUpdateManifest.HasValue && !_selfUpdateProcessor.IsUpdateRequired(localSelfUpdateManifest, remoteSelfUpdateManifest.Ok))
            {
                Logger.Info($"Self-update is not required. Skipping...");
                return;
            }

            RaiseUpdateStarted();

            // LocalManifest may be empty on a first run. The processor receives the Optional as
            // is, alongside the remote manifest as the target.
            var selfUpdateOptions = new SelfUpdateProcessorOptions
            {
                LocalManifest                               = localSelfUpdateManifest,
                TargetManifest                              = remoteSelfUpdateManifest.Ok,
                ReuseAlreadyExistingFiles                   = true,
                DeleteFilesNotContainedInTargetVersion      = true
            };
            var result = await _selfUpdateProcessor.UpdateAsync(selfUpdateOptions);
            // The success branch only changes the log level. The finished message is broadcast on
            // both paths.
            if (result)
            {
                Logger.Info("Self Update successfully applied!");
            }
            else
            {
                Logger.Warning("Self Update failed!");
            }

            RaiseUpdateFinished(result);
        }

        private void RaiseUpdateStarted()
        {
            MessageBase.Broadcast<UpdateStartedMessage>(new UpdateStartedMessage());
        }

        private void RaiseUpdateFinished(Result<SelfUpdateProcessingResult, SelfUpdateProcessorError> result)
        {
            MessageBase.Broadcast<UpdateFinishedMessage>(new UpdateFinishedMessage());
        }
    }
}
