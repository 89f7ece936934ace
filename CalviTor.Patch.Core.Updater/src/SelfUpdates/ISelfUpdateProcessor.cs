/*
 * Declares the updater's self-update step. Two overloads decide whether an update is needed: one
 * checks an index manifest against a self-update manifest, the other compares a local self-update
 * manifest with a remote one. UpdateAsync then performs the update with the given options,
 * returning a result or a SelfUpdateProcessorError.
 */
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Models.SelfUpdates;
using CalviTor.Patch.Core.Services;
using System.Threading;
using System.Threading.Tasks;

namespace CalviTor.Patch.Core.Updater.SelfUpdates
{
    public interface ISelfUpdateProcessor : IService
    {
        bool IsUpdateRequired(IndexManifest manifest, SelfUpdateManifest updateManifest);
        bool IsUpdateRequired(SelfUpdateManifest localManifest, SelfUpdateManifest remoteManifest);

        Task<Result<SelfUpdateProcessingResult, SelfUpdateProcessorError>> UpdateAsync(
            SelfUpdateProcessorOptions options,
            CancellationToken token = default
        );
    }

    public struct SelfUpdateProcessorOptions
    {
        /// <summary>
        /// Optional, so the options can be built without any local self-update manifest.
        /// </summary>
        public Optional<SelfUpdateManifest> LocalManifest;
        public SelfUpdateManifest           TargetManifest;

        public bool ReuseAlreadyExistingFiles;
        public bool DeleteFilesNotContainedInTargetVersion;
    }

    public enum SelfUpdateProcessorError
    {
        None = 0,
        NoUpdatePlanProvided,
        /// <summary>
        /// Returned when a file of the target manifest cannot be downloaded.
        /// </summary>
        CannotDownloadArtifact,
    }
}
