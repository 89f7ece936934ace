/*
 * Applies a patch manifest by running its delete, add and update operations concurrently instead
 * of one after another. Each delete is pushed onto a thread-pool task. Adds and updates are
 * started by calling the base class per-operation methods directly and collecting the returned
 * tasks. Each group method returns a Task.WhenAll over its own tasks, and ProcessManifestAsync
 * awaits all three groups together, so it finishes only when every operation has completed or
 * failed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Compression;
using CalviTor.Patch.Core.Diffing;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Models.Patches;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Updater.Updates.Handlers;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Plus.Updates.Handlers
{
    public class ParallelApplyPatchOperationHandler : ApplyPatchOperationHandler
    {
        public ParallelApplyPatchOperationHandler(IManifestProcessor manifestProcessor, 
                                                 IFileService fileService,
                                                 IDownloadService downloadService, 
                                                 ICompressionService compressionService,
                                                 IVersionService versionService,
                                                 IDiffingService diffingService,
                                                 IProgressService progressService,
                                                 IUpdaterPathService pathService) : 
                                                    base(manifestProcessor, fileService, downloadService, compressionService, versionService, diffingService, progressService, pathService) { }

        protected override async Task ProcessManifestAsync(UpdateProcessorOptions options, PatchManifest patchManifest, BuildManifest buildManifest, CancellationToken token)
        {
            // The three group methods are called in list order, but none is awaited before the
            // next starts, so deletes, adds and updates overlap and nothing here orders them
            // against each other.
            var allTasks = new List<Task>
            {
                ProcessDeleteOperationsAsync(options, patchManifest, token),
                ProcessAddOperationsAsync(options, patchManifest, buildManifest, token),
                ProcessUpdateOperationsAsync(options, patchManifest, buildManifest, token)
            };

            // If any operation throws, the combined task faults once all others have completed,
            // and awaiting it rethrows the first exception.
            await Task.WhenAll(allTasks);
        }

        protected override Task ProcessDeleteOperationsAsync(UpdateProcessorOptions options, PatchManifest patchManifest, 
                                                                        CancellationToken token)
        {
            var tasks = new List<Task>(patchManifest.DeleteOperations.Count);

            foreach (var deleteOperation in patchManifest.DeleteOperations)
            {
                // Each delete is a synchronous call wrapped in Task.Run with no token passed, so a
                // cancelled token does not keep these tasks from being scheduled.
                tasks.Add(Task.Run(() => { ProcessDeleteOperation(deleteOperation, options); }));
            }

            return Task.WhenAll(tasks);
        }
        #region Add
        protected override Task ProcessAddOperationsAsync(UpdateProcessorOptions options, PatchManifest patchManifest, 
                                                                     BuildManifest buildManifest, CancellationToken token)
        {
            var tasks = new List<Task>(patchManifest.AddOperations.Count);

            foreach (var operation in patchManifest.AddOperations)
            {
                // The method is called directly, so any work it does before its first await runs
                // on the calling thread before the next operation is started.
                tasks.Add(ProcessAddOperationAsync(buildManifest, operation, options, token));
            }
            return Task.WhenAll(tasks);
        }
        #endregion
        #region Update
        protected override Task ProcessUpdateOperationsAsync(UpdateProcessorOptions options, PatchManifest patchManifest, 
                                                                        BuildManifest buildManifest, CancellationToken token)
        {
            var tasks = new List<Task>(patchManifest.UpdateOperations.Count);

            foreach (var operation in patchManifest.UpdateOperations)
            {
                // Same pattern as the adds, except that each update also receives the patch
                // manifest alongside the build manifest.
                tasks.Add(ProcessUpdateOperationAsync(buildManifest, patchManifest, operation, options, token));
            }
            
            return Task.WhenAll(tasks);
        }
        #endregion
    }
}
