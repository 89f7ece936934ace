/*
 * Checks installed files against a manifest. Both verifiers walk their manifest's files one at a
 * time and run each check on a thread-pool task. They collect an entry for each file that is
 * missing or whose size or hash differs, and an empty collection becomes ok while anything else
 * becomes a VerificationError listing the entries. The build verifier resolves paths under the
 * application subfolder, while the updater verifier uses manifest paths as relative paths as they
 * stand. RepairOperationHandler also uses FileVerification.Matches to decide whether a local file
 * can be reused.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Hashing;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Models.SelfUpdates;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Updater.IO.Paths;
using FileInfo = CalviTor.Patch.Core.IO.Files.FileInfo;

namespace CalviTor.Patch.Core.Updater.Verifiers
{
    /// <summary>
    /// Path is the manifest's relative path, not the resolved one, and State is Missing or
    /// Corrupted for every entry that Check adds.
    /// </summary>
    public struct VerificationEntry
    {
        public string Path;
        public VerificationEntryState State;
    }

    /// <summary>
    /// Reports each file of the installed build's manifest that is missing or differs in size or
    /// hash.
    /// </summary>
    public class LocalBuildVerifier : BaseService<LocalBuildVerifier>, ILocalBuildVerifier
    {
        private IFileService _fileService;
        private IHashingService _hashingService;
        private IUpdaterPathService _pathService;

        public LocalBuildVerifier(IRuntimeContext context) : base(context)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            _fileService = GetService<IFileService>();
            _hashingService = GetService<IHashingService>();
            _pathService = GetService<IUpdaterPathService>();
        }

        public async Task<Result<VerificationError>> VerifyAsync(BuildVerifierOptions options, CancellationToken token)
        {
            var entries = new List<VerificationEntry>();
            await ProcessFilesAsync(options.LocalManifest, entries, new List<FileInfo>(), options, token);
            return FileVerification.ToResult(entries);
        }

        protected virtual async Task ProcessFilesAsync(BuildManifest localBuildManifest, List<VerificationEntry> entries,
                                                       List<FileInfo> clientFiles, BuildVerifierOptions options, CancellationToken token)
        {
            // Each check is awaited before the next starts, so files are verified in manifest
            // order, one at a time.
            foreach (var manifest in localBuildManifest.Files)
            {
                await ProcessFileAsync(manifest, entries, clientFiles, options, token);
            }
        }

        /// <summary>
        /// Adds the file's entry when it is wrong, and its info to clientFiles when it is there.
        /// </summary>
        protected Task ProcessFileAsync(FileManifest manifest, List<VerificationEntry> entries, List<FileInfo> clientFiles,
                                        BuildVerifierOptions options, CancellationToken token)
        {
            // Manifest paths are resolved against the application subfolder named in the options.
            var path = _pathService.GetApplicationSubfolderPath(options.ApplicationSubfolderName).Combine(manifest.Path);
            // If the token is already cancelled the task never starts and awaiting it throws; once
            // started, the check itself does not observe the token.
            return Task.Run(() => FileVerification.Check(_fileService, _hashingService, path, manifest, entries, clientFiles), token);
        }
    }

    /// <summary>
    /// Reports each file of the launcher's own manifest that is missing or differs in size or hash.
    /// </summary>
    public class LocalUpdaterVerifier : BaseService<LocalUpdaterVerifier>, ILocalUpdaterVerifier
    {
        private IFileService _fileService;
        private IHashingService _hashingService;

        public LocalUpdaterVerifier(IRuntimeContext context) : base(context)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            _fileService = GetService<IFileService>();
            _hashingService = GetService<IHashingService>();
        }

        public async Task<Result<VerificationError>> VerifyAsync(UpdaterVerifierOptions options, CancellationToken token)
        {
            var entries = new List<VerificationEntry>();
            await ProcessFilesAsync(options.LocalManifest, entries, options, token);
            return FileVerification.ToResult(entries);
        }

        protected virtual async Task ProcessFilesAsync(SelfUpdateManifest localManifest, List<VerificationEntry> entries, UpdaterVerifierOptions options, CancellationToken token)
        {
            foreach (var manifest in localManifest.Files)
            {
                await ProcessFileAsync(manifest, entries, options, token);
            }
        }

        protected Task ProcessFileAsync(FileManifest manifest, List<VerificationEntry> entries, UpdaterVerifierOptions options, CancellationToken token)
        {
            // The manifest path is cast to a relative path and used as it stands, without joining
            // any folder; the file infos go into a list made for this call only.
            return Task.Run(() => FileVerification.Check(_fileService, _hashingService, (RelativePath)manifest.Path, manifest, entries, new List<FileInfo>()), token);
        }
    }

    internal static class FileVerification
    {
        public static void Check(IFileService fileService, IHashingService hashingService, IPath path, FileManifest manifest,
                                 List<VerificationEntry> entries, List<FileInfo> clientFiles)
        {
            // A file starts as missing and becomes None or Corrupted only when it exists.
            var state = VerificationEntryState.Missing;
            if (fileService.Exists(path))
            {
                // Both lists are locked because Check may run on several thread-pool tasks that
                // share the same lists.
                lock (clientFiles)
                {
                    clientFiles.Add(fileService.CollectInfo(path));
                }

                state = Matches(fileService, hashingService, path, manifest) ? VerificationEntryState.None : VerificationEntryState.Corrupted;
            }

            // Only problem files are recorded; a correct file adds nothing to entries.
            if (state != VerificationEntryState.None)
            {
                lock (entries)
                {
                    entries.Add(new VerificationEntry { Path = manifest.Path, State = state });
                }
            }
        }

        /// <summary>
        /// True when the existing file has the manifest's size and hash.
        /// </summary>
        public static bool Matches(IFileService fileService, IHashingService hashingService, IPath path, FileManifest manifest)
        {
            // Size is compared first, so a file of the wrong length is rejected without being
            // hashed.
            if (fileService.CollectInfo(path).Size != manifest.Size)
            {
                return false;
            }

            // Opened with FileShare.ReadWrite, so a file that another handle holds open for
            // writing can still be read and hashed.
            using var handle = fileService.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The string comparison is exact and case-sensitive, and the hashing service gives
            // lowercase hex, so a manifest hash written in uppercase never matches.
            return hashingService.GetHash(handle.Stream) == manifest.Hash;
        }

        public static Result<VerificationError> ToResult(List<VerificationEntry> entries)
        {
            // No entries means every file matched; the error keeps the same list instance that the
            // checks filled.
            return entries.Count == 0 ? Result<VerificationError>.Ok() : new VerificationError { Entries = entries };
        }
    }
}
