/*
 * Replaces core processing in a runtime context with parallel versions. It reads the shared core
 * services from the context and builds parallel repair and patch-apply handlers from them. It
 * wraps those handlers in a parallel update processor, then registers that, a parallel self-update
 * processor and two parallel verifiers under the core interfaces. The services read at the top
 * must already be obtainable from the context when this runs, because they go straight into the
 * handler constructors.
 */
using CalviTor.Patch.Core.Compression;
using CalviTor.Patch.Core.Diffing;
using CalviTor.Patch.Core.Hashing;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Versioning;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Plus.SelfUpdates;
using CalviTor.Patch.Core.Updater.Plus.Updates;
using CalviTor.Patch.Core.Updater.Plus.Updates.Handlers;
using CalviTor.Patch.Core.Updater.Plus.Verifiers;
using CalviTor.Patch.Core.Updater.SelfUpdates;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Updater.Verifiers;

namespace CalviTor.Patch.Core.Updater.Plus
{
   public static class ContextExtensions
    {
        /// <summary>
        /// Each call builds new instances of every processor, handler and verifier and registers
        /// them with the context.
        /// </summary>
        public static void UseUpdaterPlusFeatures(this IRuntimeContext context)
        {
            var fileService      = context.GetService<IFileService>();
            var compressionService = context.GetService<ICompressionService>();
            var hashingService     = context.GetService<IHashingService>();
            var diffingService     = context.GetService<IDiffingService>();
            var downloadService    = context.GetService<IDownloadService>();
            var versionService     = context.GetService<IVersionService>();
            var progressService    = context.GetService<IProgressService>();
            var manifestProcessor  = context.GetService<IManifestProcessor>();
            var pathService        = context.GetService<IUpdaterPathService>();

            // Registering and using parallel update processor
            {
                // Both handlers are created here and handed to the processor, so the update
                // processor's parallel behaviour comes from these two handlers rather than from
                // ParallelUpdateProcessor itself.
                var parallelRepairOperationHandler    = new ParallelRepairOperationHandler(manifestProcessor, downloadService, fileService, hashingService, compressionService, progressService, pathService);
                var parallelApplyPatchOperationHandler = new ParallelApplyPatchOperationHandler(manifestProcessor, fileService, downloadService, compressionService, versionService, diffingService, progressService, pathService);

                var parallelUpdateProcessor = new ParallelUpdateProcessor(
                    context,
                    parallelRepairOperationHandler,
                    parallelApplyPatchOperationHandler
                );

                // Registered against IUpdateProcessor with the concrete type as the second type
                // argument; the instance built just above is the one supplied.
                context.RegisterService<IUpdateProcessor, ParallelUpdateProcessor>(parallelUpdateProcessor);
            }

            // Registering and using parallel self-update processor
            {
                // Unlike the handlers, the self-update processor and both verifiers take only the
                // context and obtain their services through it.
                var parallelSelfUpdateProcessor = new ParallelSelfUpdateProcessor(context);

                context.RegisterService<ISelfUpdateProcessor, ParallelSelfUpdateProcessor>(parallelSelfUpdateProcessor);
            }

            // Registering and using parallel checking processors
            {
                var parallelLocalBuildVerifier   = new ParallelLocalBuildVerifier(context);
                var parallelLocalUpdaterVerifier = new ParallelLocalUpdaterVerifier(context);

                context.RegisterService<ILocalBuildVerifier, ParallelLocalBuildVerifier>(parallelLocalBuildVerifier);
                context.RegisterService<ILocalUpdaterVerifier, ParallelLocalUpdaterVerifier>(parallelLocalUpdaterVerifier);
            }
        }
    }
}
