/*
 * Installs the target build file by file. HandleAsync fetches the target build manifest and reads
 * the stored local manifest before removing it. For each file it then either keeps a local copy
 * whose size and hash match, when reuse is allowed, or downloads the compressed artifact into a
 * buffer file beside it and decompresses it into place. When asked, files listed only in the old
 * local manifest are deleted, and the target manifest is then stored as the new local one.
 * CalculateRequiredProgressAsync and ProcessFilesAsync use the same per-file weight, size plus
 * compressed size, so the progress raised during the run adds up to the total calculated
 * beforehand.
 */
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Compression;
using CalviTor.Patch.Core.Hashing;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.Updates.Operations;
using CalviTor.Patch.Core.Updater.Verifiers;

namespace CalviTor.Patch.Core.Updater.Updates.Handlers
{
    /// <summary>
    /// Installs every file of a build, reusing the local files that already match it.
    /// </summary>
    public class RepairOperationHandler : IRepairOperationHandler
    {
        /// <summary>
        /// Every collaborator comes through the constructor, so unlike the BaseService classes this
        /// handler needs no Initialize call before use.
        /// </summary>
        private readonly IManifestProcessor _manifestProcessor;
        private readonly IDownloadService _downloadService;
        private readonly IFileService _fileService;
        private readonly IHashingService _hashingService;
        private readonly ICompressionService _compressionService;
        private readonly IProgressService _progressService;
        private readonly IUpdaterPathService _pathService;

        public RepairOperationHandler(
            IManifestProcessor manifestProcessor,
            IDownloadService downloadService,
            IFileService fileService,
            IHashingService hashingService,
            ICompressionService compressionService,
            IProgressService progressService,
            IUpdaterPathService pathService)
        {
            _manifestProcessor = manifestProcessor;
            _downloadService = downloadService;
            _fileService = fileService;
            _hashingService = hashingService;
            _compressionService = compressionService;
            _progressService = progressService;
            _pathService = pathService;
        }

        public async Task<double> CalculateRequiredProgressAsync(RepairToVersionOperation operation, CancellationToken token)
        {
            // The manifest is fetched here and again in HandleAsync; when this fetch fails the
            // operation weighs 0 and adds nothing to the progress maximum.
            var manifestResult = await _manifestProcessor.FetchBuildManifestAsync(operation.To, token);
            if (manifestResult.IsError)
            {
                return 0;
            }

            var progress = 0d;
            foreach (var file in manifestResult.Ok.Files)
            {
                // Each file weighs its size plus its compressed size, the same amount
                // ProcessFilesAsync adds per file; a file of 100 bytes compressed to 40
                // contributes 140.
                progress += file.Size + file.CompressedSize;
            }

            return progress;
        }

        public async Task<Result<RepairOperationError>> HandleAsync(UpdateProcessorOptions options, RepairToVersionOperation operation, CancellationToken token)
        {
            // Without the target manifest, nothing on disk is touched.
            var manifestResult = await _manifestProcessor.FetchBuildManifestAsync(operation.To, token);
            if (manifestResult.IsError)
            {
                return RepairOperationError.CannotFetchBuildManifest;
            }

            var manifest = manifestResult.Ok;
            // The local manifest lives in the application subfolder under
            // PathConstants.BuildManifestFileName.
            var localManifestPath = GetApplicationPath(options).Combine(PathConstants.BuildManifestFileName);
            var localManifest = _manifestProcessor.GetLocalBuildManifest(localManifestPath);
            // The old manifest is read into memory and removed from disk before any file changes,
            // so a repair that stops part way, for example on a thrown cancellation, leaves no
            // stored manifest describing files the folder may no longer hold.
            _manifestProcessor.DeleteLocalBuildManifest(localManifestPath);

            // Download failures inside do not stop the run or change the result; the operation
            // still returns ok and leaves the missing files for verification.
            await ProcessFilesAsync(manifest, options, token);

            // Stale files can only be found when a local manifest existed: each path in it that
            // the target manifest lacks is deleted, provided it resolves inside the application
            // folder.
            if (localManifest.HasValue && options.DeleteFilesNotContainedInTargetVersion)
            {
                foreach (var file in localManifest.Value.Files)
                {
                    if (!manifest.TryGetFileManifestByPath(file.Path).HasValue && TryGetFilePath(options, file.Path, out var path))
                    {
                        _fileService.DeleteWithUnlock(path);
                    }
                }
            }

            // Stored last, so the new manifest appears only after every file has been handled.
            _manifestProcessor.StoreBuildManifestLocally(manifest, localManifestPath);
            return Result<RepairOperationError>.Ok();
        }

        protected virtual async Task ProcessFilesAsync(BuildManifest manifest, UpdateProcessorOptions options, CancellationToken token)
        {
            foreach (var file in manifest.Files)
            {
                await HandleFileAsync(options, file, token);
                // Progress grows by the same weight whether the file was reused, downloaded,
                // failed or skipped for its path, keeping the total equal to what
                // CalculateRequiredProgressAsync reported.
                _progressService.IncreaseProgress(file.Size + file.CompressedSize);
            }
        }

        /// <summary>
        /// A failed download leaves the file missing, for the verification that follows to catch.
        /// </summary>
        protected async Task HandleFileAsync(UpdateProcessorOptions options, FileManifest file, CancellationToken token)
        {
            // A manifest path that resolves outside the application folder is logged and skipped,
            // so nothing is written there for it.
            if (!TryGetFilePath(options, file.Path, out var path))
            {
                SynchronizedLogger<RepairOperationHandler>.Error($"Path outside of the application folder: [{file.Path}]");
                return;
            }

            if (_fileService.Exists(path))
            {
                // A matching file is kept only when reuse is enabled; otherwise, or when its size
                // or hash differs, the existing file is deleted and fetched again.
                if (options.ReuseAlreadyExistingFiles && FileVerification.Matches(_fileService, _hashingService, path, file))
                {
                    return;
                }

                _fileService.DeleteWithUnlock(path);
            }

            // The compressed artifact is first written to a buffer file beside the target, created
            // up front at the compressed size.
            var bufferPath = path.AppendExtension(PathConstants.BufferFileExtension);
            using (var bufferHandle = _fileService.CreateWithSize(bufferPath, file.CompressedSize))
            {
                // The URL is relative to the download service's base URL and joins the builds
                // folder, the target version from the options, the artifacts folder and the file's
                // artifact name.
                var url = ((HttpRelativeUrl)PathConstants.BuildsFolderName)
                    .Combine(options.TargetVersion.ToString())
                    .Combine(PathConstants.ArtifactsFolderName)
                    .Combine(file.ArtifactName);

                var downloadResult = await _downloadService.DownloadAsync(url, bufferHandle.Stream, DownloadOptions.Default, token);
                if (downloadResult.IsError)
                {
                    SynchronizedLogger<RepairOperationHandler>.Error($"Download error: [{downloadResult.Error}] for [{file.Path}]");
                }
                else
                {
                    // The download leaves the buffer's position after the written data, and
                    // Decompress reads from the current position, so Seek comes first.
                    bufferHandle.Seek();
                    // The output file is created at the uncompressed size from the manifest, and
                    // its handle closes when this block ends.
                    using var fileHandle = _fileService.CreateWithSize(path, file.Size);
                    _compressionService.Decompress(bufferHandle.Stream, fileHandle.Stream);
                }
            }

            // Runs after the using block has closed the buffer handle, on both download success
            // and failure, so no buffer file remains.
            _fileService.DeleteWithUnlock(bufferPath);
        }

        /// <summary>
        /// Sets path even when the result is false, so callers use it only on true; the check
        /// compares the string forms of the application folder and the combined path.
        /// </summary>
        private bool TryGetFilePath(UpdateProcessorOptions options, string relativePath, out AbsolutePath path)
        {
            var applicationPath = GetApplicationPath(options);
            path = applicationPath.Combine(relativePath);
            return ApplyPatchOperationHandler.IsInsideFolder(applicationPath.ToString(), path.ToString());
        }

        private AbsolutePath GetApplicationPath(UpdateProcessorOptions options)
        {
            return _pathService.GetApplicationSubfolderPath(options.ApplicationSubfolderName);
        }
    }
}
