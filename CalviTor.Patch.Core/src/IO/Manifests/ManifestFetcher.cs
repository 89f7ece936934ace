/*
 * Turns a version, a pair of versions or nothing into the relative URL of a JSON manifest and
 * hands it to the download service. The result is either the parsed manifest or a
 * DownloadErrorPayload. Each manifest is fetched whole, with the default options and no byte
 * range. Initialize has to run before any fetch, because it looks up the download service.
 */
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Models.Patches;
using CalviTor.Patch.Core.Models.SelfUpdates;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.IO.Manifests
{
    public interface IManifestFetcher : IService
    {
        Task<Result<BuildManifest, DownloadErrorPayload>> FetchBuildManifestAsync(IVersion version, CancellationToken token);
        Task<Result<PatchManifest, DownloadErrorPayload>> FetchPatchManifestAsync(IVersion from, IVersion to, CancellationToken token);
        Task<Result<SelfUpdateManifest, DownloadErrorPayload>> FetchSelfUpdateManifestAsync(CancellationToken token);
    }

    /// <summary>
    /// Downloads the manifests from their places in the remote workspace.
    /// </summary>
    public class ManifestFetcher : BaseService<ManifestFetcher>, IManifestFetcher
    {
        private IDownloadService _downloadService;

        public ManifestFetcher(IRuntimeContext context) : base(context)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            _downloadService = GetService<IDownloadService>();
        }

        public Task<Result<BuildManifest, DownloadErrorPayload>> FetchBuildManifestAsync(IVersion version, CancellationToken token)
        {
            // Example: a version whose text is 1.2.0 gives builds/1.2.0/build.json.
            var url = ((HttpRelativeUrl)PathConstants.BuildsFolderName)
                .Combine(version.ToString())
                .Combine(PathConstants.BuildManifestFileName);
            return _downloadService.DownloadJsonAsync<BuildManifest>(url, DownloadOptions.Default, token);
        }

        public Task<Result<PatchManifest, DownloadErrorPayload>> FetchPatchManifestAsync(IVersion from, IVersion to, CancellationToken token)
        {
            // Going from 1.0.0 to 1.1.0 gives patches/1.0.0_1.1.0/patch.json.
            var url = ((HttpRelativeUrl)PathConstants.PatchesFolderName)
                .Combine(PathsUtility.GetPatchName(from, to))
                .Combine(PathConstants.PatchManifestFileName);
            return _downloadService.DownloadJsonAsync<PatchManifest>(url, DownloadOptions.Default, token);
        }

        public Task<Result<SelfUpdateManifest, DownloadErrorPayload>> FetchSelfUpdateManifestAsync(CancellationToken token)
        {
            // The updater manifest has one fixed place, updater/updater.json, which does not
            // depend on any version.
            var url = ((HttpRelativeUrl)PathConstants.UpdaterFolderName).Combine(PathConstants.UpdaterManifestFileName);
            return _downloadService.DownloadJsonAsync<SelfUpdateManifest>(url, DownloadOptions.Default, token);
        }
    }
}
