/*
 * Fetches the remote index, build, patch and self-update manifests, and keeps build and
 * self-update manifests on disk as JSON. The index is downloaded directly through the download
 * service. The other three remote fetches are handed to the manifest fetcher unchanged. Local
 * reads return None when the file is missing or deserializes to null. Each store call deletes any
 * existing file before writing the new serialization. Initialize must run before any other method
 * because it resolves all four collaborating services.
 */
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Manifests;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Models.Patches;
using CalviTor.Patch.Core.Models.SelfUpdates;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Serialization;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Manifests
{
    public class ManifestProcessor : BaseService<ManifestProcessor>, IManifestProcessor
    {
        /// <summary>
        /// Null until Initialize resolves it, like the other three service fields.
        /// </summary>
        private IDownloadService _downloadService;
        private IFileService _fileService;
        private IJsonSerializationService _serializationService;
        private IManifestFetcher _manifestFetcher;

        public ManifestProcessor(IRuntimeContext context) : base(context)
        {
        }

        /// <summary>
        /// Calls the base first, then pulls each dependency through GetService. Every public method
        /// below dereferences these fields.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _downloadService = GetService<IDownloadService>();
            _fileService = GetService<IFileService>();
            _serializationService = GetService<IJsonSerializationService>();
            _manifestFetcher = GetService<IManifestFetcher>();
        }

        public async Task<Result<IndexManifest, DownloadErrorPayload>> FetchIndexAsync(CancellationToken cancellationToken)
        {
            // Range is set to None, so the download is not restricted to a byte range of the index
            // file.
            var indexResult = await _downloadService.DownloadJsonAsync<IndexManifest>(PathConstants.IndexManifestFileName, new DownloadOptions { Range = Optional<System.Range>.None() }, cancellationToken);
            if (indexResult.IsError)
            {
                // The error payload carries both an error value and a status code. Both are
                // logged, then the payload is returned unchanged to the caller.
                Logger.Warning($"The [{PathConstants.IndexManifestFileName}] manifest cannot be downloaded. Error: [{indexResult.Error.Error.ToString()}] - Status Code: [{indexResult.Error.StatusCode}]");
                return indexResult.Error;
            }

            // Both returns rely on implicit conversion of the error or the manifest into the
            // Result type.
            return indexResult.Ok;
        }

        /// <summary>
        /// Pure pass-through to the manifest fetcher, as are the patch and self-update fetches
        /// below.
        /// </summary>
        public async Task<Result<BuildManifest, DownloadErrorPayload>> FetchBuildManifestAsync(IVersion version, CancellationToken cancellationToken)
        {
            return await _manifestFetcher.FetchBuildManifestAsync(version, cancellationToken);
        }

        public async Task<Result<PatchManifest, DownloadErrorPayload>> FetchPatchManifestAsync(IVersion from, IVersion to, CancellationToken cancellationToken)
        {
            return await _manifestFetcher.FetchPatchManifestAsync(from, to, cancellationToken);
        }

        public async Task<Result<SelfUpdateManifest, DownloadErrorPayload>> FetchSelfUpdateManifestAsync(CancellationToken token)
        {
            return await _manifestFetcher.FetchSelfUpdateManifestAsync(token);
        }

        /// <summary>
        /// Two distinct cases yield None: no file at the path, and content that deserializes to
        /// null. Exceptions from reading or deserializing are not caught here and reach the caller.
        /// </summary>
        public Optional<BuildManifest> GetLocalBuildManifest(AbsolutePath localManifestPath)
        {
            if (!_fileService.Exists(localManifestPath))
            {
                return Optional<BuildManifest>.None();
            }

            var raw = _fileService.ReadContentAsString(localManifestPath);
            var manifest = _serializationService.Deserialize<BuildManifest>(raw);

            if (manifest == null)
            {
                return Optional<BuildManifest>.None();
            }

            // The manifest converts implicitly into an Optional that holds a value.
            return manifest;
        }

        public void StoreBuildManifestLocally(BuildManifest manifest, AbsolutePath localManifestPath)
        {
            // The old file is removed before serializing. If Serialize or WriteContent throws, the
            // previous manifest is already gone and GetLocalBuildManifest then returns None.
            DeleteLocalBuildManifest(localManifestPath);

            var serialized = _serializationService.Serialize(manifest);
            _fileService.WriteContent(localManifestPath, serialized);
        }

        /// <summary>
        /// Does nothing when the file is absent, so calling it twice is harmless.
        /// </summary>
        public void DeleteLocalBuildManifest(AbsolutePath localManifestPath)
        {
            if (_fileService.Exists(localManifestPath))
            {
                _fileService.Delete(localManifestPath);
            }
        }

        /// <summary>
        /// Same read logic as GetLocalBuildManifest, but for self-update manifests, and it takes a
        /// RelativePath rather than an AbsolutePath.
        /// </summary>
        public Optional<SelfUpdateManifest> GetLocalSelfUpdateManifest(RelativePath localManifestPath)
        {
            if (!_fileService.Exists(localManifestPath))
            {
                return Optional<SelfUpdateManifest>.None();
            }

            var raw = _fileService.ReadContentAsString(localManifestPath);
            var manifest = _serializationService.Deserialize<SelfUpdateManifest>(raw);

            if (manifest == null)
            {
                return Optional<SelfUpdateManifest>.None();
            }

            return manifest;
        }

        /// <summary>
        /// Same delete-then-write order as StoreBuildManifestLocally. SelfUpdateProcessor calls
        /// this with the updater manifest path once an update finishes without download failures.
        /// </summary>
        public void StoreSelfUpdateManifestLocally(SelfUpdateManifest manifest, AbsolutePath localManifestPath)
        {
            DeleteLocalSelfUpdateManifest(localManifestPath);

            var serialized = _serializationService.Serialize(manifest);
            _fileService.WriteContent(localManifestPath, serialized);
        }

        public void DeleteLocalSelfUpdateManifest(AbsolutePath localManifestPath)
        {
            if (_fileService.Exists(localManifestPath))
            {
                _fileService.Delete(localManifestPath);
            }
        }
    }
}
