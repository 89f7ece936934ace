/*
 * Verifies the updater's own files by starting ProcessFileAsync for each file of the self-update
 * manifest without waiting between them, then awaiting all.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Models.SelfUpdates;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Updater.Verifiers;

namespace CalviTor.Patch.Core.Updater.Plus.Verifiers
{
    public class ParallelLocalUpdaterVerifier : LocalUpdaterVerifier
    {
        public ParallelLocalUpdaterVerifier(IRuntimeContext context) : base(context) { }

        protected override async Task ProcessFilesAsync(SelfUpdateManifest localManifest, List<VerificationEntry> entries, UpdaterVerifierOptions options, CancellationToken token)
        {
            var tasks = new List<Task>(localManifest.Files.Count);

            foreach (var manifest in localManifest.Files)
            {
                // All calls share the one entries list; an empty manifest creates no tasks, and
                // Task.WhenAll then completes at once.
                tasks.Add(ProcessFileAsync(manifest, entries, options, token));
            }

            await Task.WhenAll(tasks);
        }
    }
}
