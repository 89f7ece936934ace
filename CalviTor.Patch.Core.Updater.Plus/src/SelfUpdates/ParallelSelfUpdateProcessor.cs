/*
 * Self-update processor that handles each file of the target manifest on its own thread-pool task,
 * advances progress as each file finishes, and waits for all of them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Updater.SelfUpdates;

namespace CalviTor.Patch.Core.Updater.Plus.SelfUpdates
{
    public class ParallelSelfUpdateProcessor : SelfUpdateProcessor
    {
        private IProgressService _progressService;
        public ParallelSelfUpdateProcessor(IRuntimeContext context) : base(context) { }

        public override void Initialize()
        {
            base.Initialize();

            // The field is only assigned here, so Initialize must run before HandleFilesAsync or
            // the progress call below has no service to use.
            _progressService = GetService<IProgressService>();
        }

        protected override async Task HandleFilesAsync(SelfUpdateProcessorOptions options, CancellationToken token)
        {
            var tasks = new List<Task>(options.TargetManifest.Files.Count);

            foreach (var fileManifest in options.TargetManifest.Files)
            {
                tasks.Add(Task.Run(async()=>
                {
                    await HandleFileAsync(options, fileManifest, token);

                    // Adds both sizes per finished file, e.g. Size 1000 and CompressedSize 400 add
                    // 1400; these calls can come from several tasks at once.
                    _progressService.IncreaseProgress(fileManifest.Size + fileManifest.CompressedSize);
                }, token));
            }

            await Task.WhenAll(tasks);
        }
    }
}
