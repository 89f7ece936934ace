/*
 * Declares the manifest service. It fetches the index, build, patch and self-update manifests
 * remotely, each returning either the manifest or a download error payload. It also reads, stores
 * and deletes build and self-update manifests on local disk.
 */
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Models.Patches;
using CalviTor.Patch.Core.Models.SelfUpdates;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.Services;
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Manifests
{
    public interface IManifestProcessor : IService
    {
        Task<Result<IndexManifest, DownloadErrorPayload>> FetchIndexAsync(CancellationToken token);

        Task<Result<BuildManifest, DownloadErrorPayload>> FetchBuildManifestAsync(IVersion version, CancellationToken token);

        /// <summary>
        /// A patch manifest is addressed by both a source and a target version rather than a single
        /// one.
        /// </summary>
        Task<Result<PatchManifest, DownloadErrorPayload>> FetchPatchManifestAsync(IVersion from, IVersion to, CancellationToken token);

        Task<Result<SelfUpdateManifest, DownloadErrorPayload>> FetchSelfUpdateManifestAsync(CancellationToken token = default);

        Optional<BuildManifest> GetLocalBuildManifest(AbsolutePath localManifestPath);

        void StoreBuildManifestLocally(BuildManifest manifest, AbsolutePath localManifestPath);
        void DeleteLocalBuildManifest(AbsolutePath localManifestPath);

        /// <summary>
        /// Unlike the other local operations, reading the self-update manifest takes a relative
        /// path rather than an absolute one.
        /// </summary>
        Optional<SelfUpdateManifest> GetLocalSelfUpdateManifest(RelativePath localManifestPath);

        void StoreSelfUpdateManifestLocally(SelfUpdateManifest manifest, AbsolutePath localManifestPath);
        void DeleteLocalSelfUpdateManifest(AbsolutePath localManifestPath);
    }
}
