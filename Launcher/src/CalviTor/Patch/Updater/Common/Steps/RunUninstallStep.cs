/*
 * Uninstalls the application by recursively deleting its app subfolder, then broadcasts an
 * AppInitializedMessage reporting no local version so listeners see a not-installed state. The
 * work runs synchronously and returns an already completed task.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Launcher.UI.Messages;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Updater.IO.Paths;

namespace CalviTor.Patch.Updater.Common.Steps
{
    public class RunUninstallStep : IProcessingStep
    {
        private readonly IUpdaterPathService _pathService;

        public RunUninstallStep(UpdaterRuntimeContext context)
        {
            _pathService = context.GetService<IUpdaterPathService>();
        }

        public Task ExecuteAsync(CancellationToken token)
        {
            var appFolder = PathConstants.AppFolderName;
            var appFolderAbs = _pathService.GetApplicationSubfolderPath(appFolder);
            var folderFullPath = appFolderAbs.ToString();

            // A folder that is already gone is not an error, and the not-installed message is
            // still broadcast.
            if (Directory.Exists(folderFullPath))
            {
                SynchronizedLogger<RunUninstallStep>.Info("Uninstalling: deleting app folder [" + folderFullPath + "]");
                // Recursive delete removes all contents. A locked or inaccessible file makes
                // Directory.Delete throw, and the exception propagates out of ExecuteAsync before
                // the message is sent.
                Directory.Delete(folderFullPath, recursive: true);
            }

            // The "none" string and the false flag tell listeners that no local version remains
            // after the delete.
            MessageBase.Broadcast<AppInitializedMessage>(new AppInitializedMessage
            {
                localVersionFound = false,
                localVersion      = "none"
            });

            return Task.CompletedTask;
        }
    }
}
