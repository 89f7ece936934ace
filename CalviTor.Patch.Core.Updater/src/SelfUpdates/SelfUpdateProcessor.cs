/*
 * Brings the updater's own files in line with a target self-update manifest. UpdateAsync sizes
 * progress from every file's size plus compressed size, then handles the files through
 * HandleFilesAsync. It stops with CannotDownloadArtifact if any download failed. Each file is
 * skipped if its path is rooted or contains a '..' segment, created or truncated when empty, or
 * kept when its size and hash match and reuse is enabled. Otherwise it is downloaded compressed
 * into a buffer file and decompressed into place. On success, files missing from the target can be
 * deleted, and the target manifest is saved as the local updater manifest.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Asserts;
using CalviTor.Patch.Core.Compression;
using CalviTor.Patch.Core.Hashing;
using CalviTor.Patch.Core.IO.Directories;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Models.SelfUpdates;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Utilities;

namespace CalviTor.Patch.Core.Updater.SelfUpdates
{
    public class SelfUpdateProcessor : BaseService<SelfUpdateProcessor>, ISelfUpdateProcessor
    {
        private IDirectoryService _directoryService;
        private CalviTor.Patch.Core.Progresses.IProgressService _progressService;
        private IFileService _fileService;
        private IUpdaterPathService _pathService;
        private IHashingService _hashingService;
        private IDownloadService _downloadService;
        private ICompressionService _compressionService;
        private IManifestProcessor _manifestProcessor;
        /// <summary>
        /// Counts failed downloads within one UpdateAsync run. It is incremented with Interlocked
        /// so an override of HandleFilesAsync that processes files concurrently does not lose
        /// counts.
        /// </summary>
        private int _failedDownloads;

        public SelfUpdateProcessor(IRuntimeContext context) : base(context)
        {
        }

        /// <summary>
        /// Must run before UpdateAsync; it fills every service field used below.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _directoryService = GetService<IDirectoryService>();
            _progressService = GetService<CalviTor.Patch.Core.Progresses.IProgressService>();
            _fileService = GetService<IFileService>();
            _pathService = GetService<IUpdaterPathService>();
            _hashingService = GetService<IHashingService>();
            _downloadService = GetService<IDownloadService>();
            _compressionService = GetService<ICompressionService>();
            _manifestProcessor = GetService<IManifestProcessor>();
        }

        /// <summary>
        /// Uses the != operator on the two versions. Any inequality counts as requiring an update,
        /// with no check of which side is newer.
        /// </summary>
        public bool IsUpdateRequired(Models.Indexes.IndexManifest manifest, SelfUpdateManifest updateManifest)
        {
            return manifest.AvailableUpdater.Version != updateManifest.Version;
        }

        public bool IsUpdateRequired(SelfUpdateManifest localManifest, SelfUpdateManifest remoteManifest)
        {
            return localManifest.Version != remoteManifest.Version;
        }

        public async Task<Result<SelfUpdateProcessingResult, SelfUpdateProcessorError>> UpdateAsync(SelfUpdateProcessorOptions options, CancellationToken token)
        {
            // Only the target manifest is asserted. LocalManifest is an Optional and is checked
            // later.
            Assert.NotNull(options.TargetManifest);

            // Example: two files with sizes 100 and 0 and compressed sizes 40 and 0 give a maximum
            // of 100 + 40 + 0 + 0 = 140.
            var maximumAmountOfProgress = await GetMaximumAmountOfProgressAsync(options.TargetManifest, token);

            _progressService.Set(0, maximumAmountOfProgress);

            // Reset here so a failure left over from an earlier run on the same instance cannot
            // abort this one.
            _failedDownloads = 0;
            await HandleFilesAsync(options, token);
            // Checked only after every file was handled, so the other files are still written when
            // one download fails. In that case neither cleanup nor manifest storage happens.
            if (_failedDownloads > 0)
            {
                return SelfUpdateProcessorError.CannotDownloadArtifact;
            }

            // Cleanup needs the previous file list, so it is skipped when there is no local
            // manifest, and it runs only after all downloads succeeded.
            if (options.LocalManifest.HasValue && options.DeleteFilesNotContainedInTargetVersion)
            {
                DeleteFilesNotContainedInTargetVersion(options.LocalManifest, options.TargetManifest);
            }
            // Stored last, so the local manifest records the target version only when no download
            // failed.
            StoreManifestLocally(options.TargetManifest, _pathService.GetUpdaterManifestFilePath());

            return new SelfUpdateProcessingResult();
        }

        /// <summary>
        /// Sequential by default. Each file's size plus compressed size is added after it is
        /// handled, including skipped, reused and failed files, so progress still reaches the
        /// maximum set in UpdateAsync.
        /// </summary>
        protected virtual async Task HandleFilesAsync(SelfUpdateProcessorOptions options, CancellationToken token)
        {
            foreach (var fileManifest in options.TargetManifest.Files)
            {
                await HandleFileAsync(options, fileManifest, token);
                _progressService.IncreaseProgress(fileManifest.Size + fileManifest.CompressedSize);
            }
        }

        /// <summary>
        /// Marked async but awaits nothing, so it runs synchronously. A cancelled token throws
        /// OperationCanceledException partway through the sum.
        /// </summary>
        private async Task<double> GetMaximumAmountOfProgressAsync(SelfUpdateManifest manifest, CancellationToken token)
        {
            var maximumAmountOfProgress = 0d;
            foreach (var file in manifest.Files)
            {
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }
                maximumAmountOfProgress += file.CompressedSize + file.Size;
            }
            return maximumAmountOfProgress;
        }

        protected async Task HandleFileAsync(SelfUpdateProcessorOptions options, Models.Builds.FileManifest manifest, CancellationToken token)
        {
            // Entries whose paths fail the check are logged and skipped without incrementing
            // _failedDownloads, so they do not make the update fail.
            if (!IsPathInsideBase(manifest.Path))
            {
                SynchronizedLogger<SelfUpdateProcessor>.Error($"File [{manifest.Path}] skipped: the path points outside the updater folder");
                return;
            }

            var filePath = (RelativePath) manifest.Path;
            // Zero-size entries are never downloaded; they are created or emptied locally instead.
            if (manifest.Size == 0)
            {
                HandleEmptyFile(manifest, filePath);
                return;
            }

            if (_fileService.Exists(filePath))
            {
                // The size and hash check runs before the option is read, so an existing file with
                // the right size is hashed even when reuse is disabled.
                if (CanFileBeReasonablyReused(manifest, filePath) && options.ReuseAlreadyExistingFiles)
                {
                    SynchronizedLogger<SelfUpdateProcessor>.Debug($"File [{manifest.Path}] can be reused from local version");
                    return;
                }
                else
                {
                    // A file that cannot be reused is removed before fetching, so FetchFileAsync
                    // always creates it fresh.
                    _fileService.DeleteWithUnlock(filePath);
                    SynchronizedLogger<SelfUpdateProcessor>.Debug($"Local file [{manifest.Path}] deleted");
                }
            }

            await FetchFileAsync(options, manifest, filePath, token);
        }

        /// <summary>
        /// Rejects null or empty paths, rooted paths, and any path containing a '..' segment under
        /// either separator. Example: 'bin/../x' splits into 'bin', '..' and 'x' and fails, while
        /// 'a..b/c' passes because '..' must be a whole segment.
        /// </summary>
        private static bool IsPathInsideBase(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path))
            {
                return false;
            }

            foreach (var segment in path.Split('/', '\\'))
            {
                if (segment == "..")
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Three outcomes: an existing empty file is left alone, an existing non-empty file is
        /// truncated, and a missing file is created.
        /// </summary>
        private void HandleEmptyFile(Models.Builds.FileManifest manifest, RelativePath filePath)
        {
            if (_fileService.Exists(filePath))
            {
                if (_fileService.CollectInfo(filePath).Size == 0)
                {
                    SynchronizedLogger<SelfUpdateProcessor>.Debug($"Creation of empty file [{manifest.Path}] skipped: it already exists");
                    return;
                }
                else
                {
                    SynchronizedLogger<SelfUpdateProcessor>.Debug($"Creation of empty file [{manifest.Path}]: the file already exists, but it's not empty. Truncating...");
                    _fileService.Truncate(filePath);
                    return;
                }
            }

            _fileService.Create(filePath);
            SynchronizedLogger<SelfUpdateProcessor>.Trace($"Empty file created [{manifest.Path}]");
        }

        /// <summary>
        /// Sizes are compared first, and the hash is computed only when they match. The file is
        /// opened with FileShare.ReadWrite so hashing can proceed while another handle has it open
        /// for writing.
        /// </summary>
        private bool CanFileBeReasonablyReused(Models.Builds.FileManifest manifest, RelativePath path)
        {
            var info = _fileService.CollectInfo(path);
            if (manifest.Size != info.Size)
            {
                return false;
            }

            using (var handle = _fileService.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (manifest.Hash != _hashingService.GetHash(handle.Stream))
                {
                    return false;
                }
            }

            return true;
        }

        private async Task FetchFileAsync(SelfUpdateProcessorOptions options, Models.Builds.FileManifest manifest, RelativePath path, CancellationToken token)
        {
            // Compressed bytes go into a sibling file named with the buffer extension. A leftover
            // from an earlier failed attempt is deleted first.
            var tempFile = path.AppendExtension(PathConstants.BufferFileExtension);
            if (_fileService.Exists(tempFile))
            {
                _fileService.Delete(tempFile);
            }

            // Both files are created at a preset size: the target at the uncompressed size, the
            // buffer at the compressed size.
            using (var handle = _fileService.CreateWithSize(path, manifest.Size, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            using (var tempHandle = _fileService.CreateWithSize(tempFile, manifest.CompressedSize, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                // The artifact URL joins the updater folder, the artifacts folder and the artifact
                // name from the manifest.
                HttpRelativeUrl url = PathConstants.UpdaterFolderName;
                url = url
                    .Combine(PathConstants.ArtifactsFolderName)
                    .Combine(manifest.ArtifactName);

                var downloadResult = await _downloadService.DownloadAsync(url, tempHandle.Stream, DownloadOptions.Default, token);
                if (downloadResult.IsError)
                {
                    SynchronizedLogger<SelfUpdateProcessor>.Error($"Download error: [{downloadResult.Error.ToString()}]");
                    // Returning here disposes both handles but leaves the buffer file on disk. The
                    // next call for this path deletes it at the top of this method.
                    Interlocked.Increment(ref _failedDownloads);
                    return;
                }

                SynchronizedLogger<SelfUpdateProcessor>.Trace($"Downloaded compressed payload [{manifest.Path} | {FormatUtility.FormatSizeDecimal(downloadResult.Ok.DownloadedBytes, 2)}] at [{url.ToString()}]");

                // Rewinds the buffer so decompression reads the downloaded bytes from the
                // beginning.
                tempHandle.Seek(0);
                _compressionService.Decompress(tempHandle.Stream, handle.Stream);
                SynchronizedLogger<SelfUpdateProcessor>.Trace($"Decompressed file [{manifest.Path} | {FormatUtility.FormatSizeDecimal(manifest.Size, 2)}]");
            }

            // Runs after the using block has closed both handles.
            _fileService.DeleteWithUnlock(tempFile);
        }

        /// <summary>
        /// Removes only files that the local manifest lists but the target lacks. Paths failing
        /// IsPathInsideBase are logged and skipped, as in HandleFileAsync.
        /// </summary>
        private void DeleteFilesNotContainedInTargetVersion(SelfUpdateManifest local, SelfUpdateManifest target)
        {
            foreach (var localManifest in local.Files)
            {
                if (!IsPathInsideBase(localManifest.Path))
                {
                    SynchronizedLogger<SelfUpdateProcessor>.Error($"Deletion of file [{localManifest.Path}] skipped: the path points outside the updater folder");
                    continue;
                }

                var targetManifest = target.TryGetFileManifestByPath(localManifest.Path);
                if (!targetManifest.HasValue)
                {
                    _fileService.DeleteWithUnlock((RelativePath)localManifest.Path);
                }
            }
        }

        /// <summary>
        /// Delegates to the manifest processor, which deletes any existing manifest before writing
        /// the new one.
        /// </summary>
        private void StoreManifestLocally(SelfUpdateManifest manifest, AbsolutePath localManifestPath)
        {
            _manifestProcessor.StoreSelfUpdateManifestLocally(manifest, localManifestPath);
        }
    }
}
