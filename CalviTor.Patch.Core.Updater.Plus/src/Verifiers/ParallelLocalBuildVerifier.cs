/*
 * Verifies a local build by starting ProcessFileAsync for every file in the manifest without
 * waiting between them, then awaiting all of them together.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Updater.Verifiers;
using FileInfo = CalviTor.Patch.Core.IO.Files.FileInfo;

namespace CalviTor.Patch.Core.Updater.Plus.Verifiers
{
    public class ParallelLocalBuildVerifier : LocalBuildVerifier
    {
        public ParallelLocalBuildVerifier(IRuntimeContext context) : base(context) { }

        protected override async Task ProcessFilesAsync(BuildManifest localBuildManifest, List<VerificationEntry> entries, 
                                                        List<FileInfo> clientFiles, BuildVerifierOptions options, CancellationToken token)
        {
            var tasks = new List<Task>(localBuildManifest.Files.Count);

            foreach (var manifest in localBuildManifest.Files)
            {
                // Every call receives the same entries and clientFiles list instances, so those
                // lists are shared by all calls that overlap in time.
                tasks.Add(ProcessFileAsync(manifest, entries, clientFiles, options, token));
            }

            await Task.WhenAll(tasks);
        }
    }
}
