/*
 * Processing step that stops the update when the updater's base folder cannot be written to. It
 * reads the directory service and the "BasePath" entry from the shared runtime context and asks
 * the service whether that path is writeable. If it is not, the step throws a PatcherException
 * with title and body keys; otherwise it only logs.
 */
using System.Threading;
using System.Threading.Tasks;
using Launcher.UI.Steps.Exceptions;
using CalviTor.Patch.Core.IO.Directories;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Updater.Common;

namespace CalviTor.Patch.Updater.Common.Steps
{
    public class CheckIfCanWriteInDirectoriesStep : IProcessingStep
    {
        private readonly UpdaterRuntimeContext _context;

        public CheckIfCanWriteInDirectoriesStep(UpdaterRuntimeContext context)
        {
            _context = context;
        }
        
        public async Task ExecuteAsync(CancellationToken token)
        {
            Logger.Trace("Checking if the current directory is writeable...");
            var directoryService = _context.GetService<IDirectoryService>();
            var directory = _context.GetData<BasePath>("BasePath");
            // The check is synchronous. The method has no await, so it finishes before returning
            // its task, and an exception here surfaces when that task is awaited.
            var isWriteable = directoryService.IsWriteable(directory);
            
            if (!isWriteable)
            {
                Logger.Error("Cannot write to the local target folder");
                throw new PatcherException("CURRENT_DIRECTORY_IS_NOT_WRITEABLE_TITLE", "CURRENT_DIRECTORY_IS_NOT_WRITEABLE_BODY");
            }
            
            Logger.Debug($"Current directory is writeable!");
        }
    }
}
