/*
 * Applies a patch between two versions to the application subfolder. It fetches the patch manifest
 * and the target build manifest, removes the local build manifest, and then runs the patch's
 * delete, add and update operations in that order. Add operations download a compressed full file
 * from the build's artifacts and decompress it into place. Update operations download a compressed
 * binary patch and apply it to the renamed old file. The build manifest is stored locally again
 * only if no download failed, which is tracked by a per-instance counter that each HandleAsync
 * call resets and then reads.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Compression;
using CalviTor.Patch.Core.Diffing;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Models.Patches;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.Updates.Operations;
using CalviTor.Patch.Core.Utilities;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Updates.Handlers
{
    public class ApplyPatchOperationHandler : IApplyPatchOperationHandler
    {
        private readonly IManifestProcessor _manifestProcessor;
        private readonly IFileService _fileService;
        private readonly IUpdaterPathService _pathService;
        private readonly IDownloadService _downloadService;
        private readonly ICompressionService _compressionService;
        private readonly IVersionService _versionService;
        private readonly IDiffingService _diffingService;
        private readonly IProgressService _progressService;
        /// <summary>
        /// Counts the artifact downloads that failed during the current HandleAsync call. The add
        /// and update steps increment it with Interlocked, and it is read after all operations
        /// finish to choose between success and CannotDownloadArtifact.
        /// </summary>
        private int _failedDownloads;

        public ApplyPatchOperationHandler(
            IManifestProcessor manifestProcessor,
            IFileService fileService,
            IDownloadService downloadService,
            ICompressionService compressionService,
            IVersionService versionService,
            IDiffingService diffingService,
            IProgressService progressService,
            IUpdaterPathService pathService)
        {
            _manifestProcessor = manifestProcessor;
            _fileService = fileService;
            _pathService = pathService;
            _downloadService = downloadService;
            _compressionService = compressionService;
            _versionService = versionService;
            _diffingService = diffingService;
            _progressService = progressService;
        }

        /// <summary>
        /// Estimates this operation's share of the progress total as the patch manifest's total
        /// artifact size. If the manifest cannot be fetched it returns 0 instead of failing.
        /// </summary>
        public async Task<double> CalculateRequiredProgressAsync(ApplyPatchOperation operation, CancellationToken token)
        {
            var manifestResult = await _manifestProcessor.FetchPatchManifestAsync(operation.From, operation.To, token);
            if (manifestResult.IsError)
            {
                return 0;
            }

            return manifestResult.Ok.ArtifactsSize;
        }

        /// <summary>
        /// Returns at the first failed manifest fetch without touching any file. Once files start
        /// changing, a failed download no longer stops the run; it is only turned into
        /// CannotDownloadArtifact at the end.
        /// </summary>
        public async Task<Result<ApplyPatchOperationSuccess, ApplyPatchOperationError>> HandleAsync(UpdateProcessorOptions options, ApplyPatchOperation operation, CancellationToken token)
        {
            var patchManifestResult = await _manifestProcessor.FetchPatchManifestAsync(operation.From, operation.To, token);
            if (patchManifestResult.IsError)
            {
                return ApplyPatchOperationError.CannotFetchPatchManifest;
            }

            var patchManifest = patchManifestResult.Ok;

            var buildManifestResult = await _manifestProcessor.FetchBuildManifestAsync(operation.To, token);
            if (buildManifestResult.IsError)
            {
                return ApplyPatchOperationError.CannotFetchBuildManifest;
            }

            var buildManifest = buildManifestResult.Ok;

            var localBuildManifestPath = _pathService.GetApplicationSubfolderPath(options.ApplicationSubfolderName).Combine(PathConstants.BuildManifestFileName);

            // The local build manifest is removed before any file changes and written again only
            // at the end. A patch that is interrupted or partly fails therefore leaves no local
            // manifest describing the target build.
            _manifestProcessor.DeleteLocalBuildManifest(localBuildManifestPath);
            
            // Reset here because the counter is an instance field that keeps its value from
            // earlier calls.
            _failedDownloads = 0;
            await ProcessManifestAsync(options, patchManifest, buildManifest, token);
            if (_failedDownloads > 0)
            {
                return ApplyPatchOperationError.CannotDownloadArtifact;
            }

            // Reached only when every add and update download succeeded. Operations rejected by
            // the path check are only logged and do not block this step.
            _manifestProcessor.StoreBuildManifestLocally(buildManifest, localBuildManifestPath);

            return default(ApplyPatchOperationSuccess);
        }

        /// <summary>
        /// Runs deletes, then adds, then updates, each awaited one after another. The method is
        /// virtual, so a subclass can change the steps. A failed download or a rejected path in one
        /// operation does not stop the others.
        /// </summary>
        protected virtual async Task ProcessManifestAsync(
            UpdateProcessorOptions options,
            PatchManifest patchManifest,
            BuildManifest buildManifest,
            CancellationToken token)
        {
            await ProcessDeleteOperationsAsync(options, patchManifest, token);
            await ProcessAddOperationsAsync(options, patchManifest, buildManifest, token);
            await ProcessUpdateOperationsAsync(options, patchManifest, buildManifest, token);
        }

        protected virtual async Task ProcessDeleteOperationsAsync(UpdateProcessorOptions options, PatchManifest patchManifest,
            CancellationToken token)
        {
            foreach (var operation in patchManifest.DeleteOperations)
            {
                ProcessDeleteOperation(operation, options);
            }
        }

        /// <summary>
        /// Resolves the relative path against the application subfolder and refuses to delete
        /// anything that resolves outside it, logging an error instead.
        /// </summary>
        protected void ProcessDeleteOperation(PatchDeleteOperation operation, UpdateProcessorOptions options)
        {
            var applicationPath = _pathService.GetApplicationSubfolderPath(options.ApplicationSubfolderName);
            var originalPath = applicationPath.Combine(operation.Path);

            if (!IsInsideFolder(applicationPath.ToString(), originalPath.ToString()))
            {
                SynchronizedLogger<ApplyPatchOperationHandler>.Error($"Path outside of the application folder: [{operation.Path}]");
                return;
            }

            _fileService.DeleteWithUnlock(originalPath);
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks that the target starts with the root
        /// plus a trailing separator. With folder /app, the path /app/lib/a.dll is inside, but
        /// /app/../etc/x resolves to /etc/x and is not. /app2/x is not inside either, because the
        /// appended separator stops /app from matching it as a prefix, and /app itself is not
        /// inside. The comparison is ordinal, so case must match exactly. A null or empty folder
        /// means the current directory.
        /// </summary>
        internal static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            var full = Path.GetFullPath(path);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            return full.StartsWith(root, StringComparison.Ordinal);
        }

        protected virtual async Task ProcessAddOperationsAsync(
            UpdateProcessorOptions options,
            PatchManifest patchManifest,
            BuildManifest buildManifest,
            CancellationToken token)
        {
            foreach (var patchAddOperation in patchManifest.AddOperations)
            {
                await ProcessAddOperationAsync(buildManifest, patchAddOperation, options, token);
            }
        }

        /// <summary>
        /// Writes a file that the patch adds, or fully replaces, from a compressed artifact of the
        /// target build. The compressed bytes are downloaded into a buffer file beside the target
        /// and then decompressed into the target file.
        /// </summary>
        protected virtual async Task ProcessAddOperationAsync(
            BuildManifest buildManifest,
            PatchAddOperation operation,
            UpdateProcessorOptions options,
            CancellationToken token)
        {
            // The target size comes from the build manifest entry for this path. With no entry,
            // the file is created with size 0.
            var buildManifestFileManifest = buildManifest.TryGetFileManifestByPath(operation.Path);

            long originalSize = 0;
            if (buildManifestFileManifest.HasValue)
            {
                originalSize = buildManifestFileManifest.Value.Size;
            }

            var applicationPath = _pathService.GetApplicationSubfolderPath(options.ApplicationSubfolderName);
            var originalPath = applicationPath.Combine(operation.Path);

            if (!IsInsideFolder(applicationPath.ToString(), originalPath.ToString()))
            {
                SynchronizedLogger<ApplyPatchOperationHandler>.Error($"Path outside of the application folder: [{operation.Path}]");
                return;
            }

            var bufferPath = originalPath.AppendExtension(PathConstants.BufferFileExtension);

            // Any existing file at the path is removed first, so the target is created as a fresh
            // file.
            _fileService.DeleteWithUnlock(originalPath);
            
            using var originalHandle = _fileService.CreateWithSize(originalPath, originalSize);
            // The buffer is preallocated with operation.Size, while the target uses the size from
            // the build manifest.
            using var bufferHandle = _fileService.CreateWithSize(bufferPath, operation.Size);

            // The artifact URL is the builds folder, then the target build version, then the
            // artifacts folder, then the artifact name.
            var url = ((HttpRelativeUrl)PathConstants.BuildsFolderName)
                .Combine(buildManifest.BuildVersion)
                .Combine(PathConstants.ArtifactsFolderName)
                .Combine(operation.ArtifactName);

            var downloadResult = await _downloadService.DownloadAsync(url, bufferHandle.Stream, DownloadOptions.Default, token);
            // Progress grows by the compressed size right after the download attempt, whether or
            // not the download succeeded.
            _progressService.IncreaseProgress(operation.CompressedSize);

            if (downloadResult.IsError)
            {
                SynchronizedLogger<ApplyPatchOperationHandler>.Error($"Download error: [{downloadResult.Error}]");
                // The failure is only counted here; HandleAsync turns a nonzero count into
                // CannotDownloadArtifact.
                Interlocked.Increment(ref _failedDownloads);
                return;
            }

            SynchronizedLogger<ApplyPatchOperationHandler>.Trace($"Downloaded compressed payload [{operation.Path} | {FormatUtility.FormatSizeDecimal(downloadResult.Ok.DownloadedBytes, 2)}] at [{url}]");

            // Flushing and then rewinding the buffer lets decompression read the downloaded bytes
            // from the start.
            await bufferHandle.Stream.FlushAsync(token);
            bufferHandle.Seek();

            _compressionService.Decompress(bufferHandle.Stream, originalHandle.Stream);

            await originalHandle.Stream.FlushAsync(token);

            // A completed add reports both the compressed size and the uncompressed size to
            // progress.
            _progressService.IncreaseProgress(operation.Size);

            SynchronizedLogger<ApplyPatchOperationHandler>.Trace($"Decompressed file [{operation.Path} | {FormatUtility.FormatSizeDecimal(operation.Size, 2)}]");

            // The buffer handle is disposed before deletion so the file is no longer held open.
            // The target handle is closed by its using declaration when the method ends.
            await bufferHandle.DisposeAsync();
            _fileService.DeleteWithUnlock(bufferPath);
        }

        /// <summary>
        /// Patch artifacts live under the patches folder, in a subfolder named from the manifest's
        /// parsed from and to versions, and then in the artifacts folder.
        /// </summary>
        private HttpRelativeUrl GetArtifactRelativeUrl(PatchManifest manifest, PatchUpdateOperation operation)
        {
            return ((HttpRelativeUrl)PathConstants.PatchesFolderName)
                .Combine(PathsUtility.GetPatchName(_versionService.Parse(manifest.VersionFrom), _versionService.Parse(manifest.VersionTo)))
                .Combine(PathConstants.ArtifactsFolderName)
                .Combine(operation.ArtifactName);
        }

        protected virtual async Task ProcessUpdateOperationsAsync(
            UpdateProcessorOptions options,
            PatchManifest patchManifest,
            BuildManifest buildManifest,
            CancellationToken token)
        {
            foreach (var patchUpdateOperation in patchManifest.UpdateOperations)
            {
                await ProcessUpdateOperationAsync(
                    buildManifest,
                    patchManifest,
                    patchUpdateOperation,
                    options,
                    token);
            }
        }

        /// <summary>
        /// Rewrites a changed file by binary diff. The current file is renamed aside and opened for
        /// reading, and a compressed patch is downloaded into a buffer and decompressed into a
        /// patch file. The patch is then applied to the old contents to produce a new file at the
        /// original path.
        /// </summary>
        protected virtual async Task ProcessUpdateOperationAsync(
            BuildManifest buildManifest,
            PatchManifest patchManifest,
            PatchUpdateOperation operation,
            UpdateProcessorOptions options,
            CancellationToken token)
        {
            var buildManifestFileManifest = buildManifest.TryGetFileManifestByPath(operation.Path);
            long originalSize = 0;
            if (buildManifestFileManifest.HasValue)
            {
                originalSize = buildManifestFileManifest.Value.Size;
            }

            var applicationPath = _pathService.GetApplicationSubfolderPath(options.ApplicationSubfolderName);
            var originalPath = applicationPath.Combine(operation.Path);

            if (!IsInsideFolder(applicationPath.ToString(), originalPath.ToString()))
            {
                SynchronizedLogger<ApplyPatchOperationHandler>.Error($"Path outside of the application folder: [{operation.Path}]");
                return;
            }

            var bufferPath = originalPath.AppendExtension(PathConstants.BufferFileExtension);

            // For a file a.dll, the old copy and the decompressed patch are named a.dll with the
            // old or patch suffix followed by the buffer extension. All three temporary files
            // therefore sit beside the target.
            var oldFilePath = originalPath.AppendExtension("old").AppendExtension(PathConstants.BufferFileExtension);
            var patchPath = originalPath.AppendExtension("patch").AppendExtension(PathConstants.BufferFileExtension);

            // The rename must come before the new file is created, because the new file takes over
            // the original path.
            _fileService.Rename(originalPath, oldFilePath);

            using var originalHandle = _fileService.CreateWithSize(originalPath, originalSize);
            using var bufferHandle = _fileService.CreateWithSize(bufferPath, operation.Size);
            using var patchHandle = _fileService.Create(patchPath);
            // Four handles stay open together: the new file, the download buffer, the patch file
            // being written, and the old file as the diff source.
            using var oldHandle = _fileService.OpenRead(oldFilePath);

            var url = GetArtifactRelativeUrl(patchManifest, operation);

            var result = await _downloadService.DownloadAsync(url, bufferHandle.Stream, DownloadOptions.Default, token);
            if (result.IsError)
            {
                SynchronizedLogger<ApplyPatchOperationHandler>.Error($"Download error: [{result.Error}]");
                Interlocked.Increment(ref _failedDownloads);
                // The original comes back in place of the empty file, and the buffers go.
                await originalHandle.DisposeAsync();
                await oldHandle.DisposeAsync();
                await bufferHandle.DisposeAsync();
                await patchHandle.DisposeAsync();
                _fileService.Rename(oldFilePath, originalPath);
                _fileService.DeleteWithUnlock(bufferPath);
                _fileService.DeleteWithUnlock(patchPath);
                return;
            }

            await bufferHandle.Stream.FlushAsync(token);
            SynchronizedLogger<ApplyPatchOperationHandler>.Trace($"Downloaded compressed patch [{bufferPath} | {FormatUtility.FormatSizeDecimal(result.Ok.DownloadedBytes, 2)}] at [{url}]");

            // Rewinds the downloaded buffer before decompressing it into the patch file.
            bufferHandle.Seek();
            _compressionService.Decompress(bufferHandle.Stream, patchHandle.Stream);

            await patchHandle.Stream.FlushAsync(token);
            SynchronizedLogger<ApplyPatchOperationHandler>.Trace($"Decompressed patch [{patchPath} | {FormatUtility.FormatSizeDecimal(patchHandle.GetSize(), 2)}]");

            // The compressed buffer is no longer needed once the patch is decompressed, so it is
            // closed and deleted before the diff runs.
            await bufferHandle.DisposeAsync();
            _fileService.DeleteWithUnlock(bufferPath);

            // Rewinds the patch so the diff reads it from the start. The old file is read from the
            // position where it was opened, and the output goes to the new file.
            patchHandle.Seek();
            _diffingService.ApplyPatch(oldHandle.Stream, originalHandle.Stream, patchHandle.Stream);
            SynchronizedLogger<ApplyPatchOperationHandler>.Trace($"Patch applied to [{originalPath} | {FormatUtility.FormatSizeDecimal(originalHandle.GetSize(), 2)}]");

            // All handles close before the temporary files are deleted, and the rebuilt file
            // remains at the original path.
            await oldHandle.DisposeAsync();
            await patchHandle.DisposeAsync();
            await originalHandle.DisposeAsync();

            _fileService.DeleteWithUnlock(oldFilePath);
            _fileService.DeleteWithUnlock(patchPath);

            // Unlike the add path, progress grows only here, by operation.Size, and only when the
            // update succeeds.
            _progressService.IncreaseProgress(operation.Size);
        }
    }
}
