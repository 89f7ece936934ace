/*
 * Launches a program directly on Linux. The path is normalized to the OS separator, the file
 * itself is the executable, and the arguments are passed through unchanged. The working directory
 * is the program's own folder.
 */
using System.Diagnostics;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Updater.Common.Services.Processes.Starters;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Starters
{
    public class LinuxProcessStarter : BaseService<LinuxProcessStarter>, IProcessStarter
    {
        public LinuxProcessStarter(IRuntimeContext runtimeContext) : base(runtimeContext)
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
                WorkingDirectory = Path.GetDirectoryName(path),
                CreateNoWindow = true
            };

            using var process = new Process
            {
                StartInfo = startInfo
            };
            // The method does not wait for the program to exit. Disposing the Process object at
            // the end of the method only releases its handle, and the started program keeps
            // running.
            process.Start();
        }
    }
}
