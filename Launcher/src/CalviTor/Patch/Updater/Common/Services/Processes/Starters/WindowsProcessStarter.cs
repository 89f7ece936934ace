/*
 * Launches a Windows program directly from its path after normalizing the separators. The
 * arguments are passed unchanged, and the program's own folder is the working directory.
 */
using System.Diagnostics;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Updater.Common.Services.Processes.Starters;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Starters
{
    public class WindowsProcessStarter : BaseService<WindowsProcessStarter>, IProcessStarter
    {
        public WindowsProcessStarter(IRuntimeContext runtimeContext) : base(runtimeContext)
        {
        }
        
        public override void Initialize()
        {
            base.Initialize();
        }

        public void Start<TPath>(TPath processPath, string arguments) where TPath : IPath
        {
            var path = ProcessStarterHelper.SanitizeProcessPath(processPath.ToString());
            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = arguments,
                UseShellExecute = false,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(path),
                CreateNoWindow = true
            };

            using var process = new Process
            {
                StartInfo = startInfo
            };
            // Start returns as soon as the process is created and does not wait for it. Disposing
            // the Process object only releases the handle, and the program keeps running.
            process.Start();

        }
    }
}
