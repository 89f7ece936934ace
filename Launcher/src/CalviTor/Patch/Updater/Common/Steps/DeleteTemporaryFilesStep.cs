/*
 * Processing step that asks the file service to delete tombstone files under the current folder
 * and logs the count it returns; nothing is awaited, so the work runs synchronously despite the
 * async signature.
 */
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Paths;
using System.Threading.Tasks;

namespace CalviTor.Patch.Updater.Common.Steps;

public class DeleteTemporaryFilesStep : IProcessingStep
{
    private readonly UpdaterRuntimeContext _context;

    public DeleteTemporaryFilesStep(UpdaterRuntimeContext context)
    {
        _context = context;
    }

    public async Task ExecuteAsync(CancellationToken token)
    {
        Logger.Trace("Deleting temporary files...");
        
        IFileService fileService = _context.GetService<IFileService>();
        // The return value is only used for the log line; it is not checked or compared with
        // anything.
        int deletedFiles = fileService.DeleteTombstones(RelativePath.CurrentFolder);
        
        Logger.Info($"Deleted [{deletedFiles}] temporary files!");
    }
}
