/*
 * Repairs a build by handling every file of its build manifest on a separate thread-pool task,
 * reporting progress per file and waiting for all of them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Compression;
using CalviTor.Patch.Core.Hashing;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Updater.Updates.Handlers;
using CalviTor.Patch.Core.Updater.IO.Paths;

namespace CalviTor.Patch.Core.Updater.Plus.Updates.Handlers
{
    public class ParallelRepairOperationHandler : RepairOperationHandler
    {
        private readonly IProgressService _progressService;

        public ParallelRepairOperationHandler(IManifestProcessor manifestProcessor, 
                                                   IDownloadService downloadService,
                                                   IFileService fileService, IHashingService hashingService, 
                                                   ICompressionService compressionService,
                                                   IProgressService progressService,
                                                   IUpdaterPathService pathService) : 
                                                        base(manifestProcessor, downloadService, fileService, hashingService, compressionService, progressService,  pathService)
        {
            // Stored here so the overridden file loop below can report progress itself.
            _progressService = progressService;
        }

        protected override async Task ProcessFilesAsync(BuildManifest manifest, UpdateProcessorOptions options, System.Threading.CancellationToken token)
        {
            var tasks = new List<Task>(manifest.Files.Count);

            foreach (var fileManifest in manifest.Files)
            {
                // Passing the token to Task.Run means a token already cancelled before a task
                // starts cancels that task without handling its file, and Task.WhenAll then ends
                // cancelled or faulted.
                tasks.Add(Task.Run(async () =>
                {
                    await HandleFileAsync(options, fileManifest, token);

                    // Progress grows only after a file is handled, by Size plus CompressedSize,
                    // e.g. 2048 and 512 add 2560; if HandleFileAsync throws, that file adds
                    // nothing.
                    _progressService.IncreaseProgress(fileManifest.Size + fileManifest.CompressedSize);
                }, token));
            }

            await Task.WhenAll(tasks);
        }
    }
}
