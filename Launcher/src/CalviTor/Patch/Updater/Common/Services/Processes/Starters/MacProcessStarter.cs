/*
 * Launches a macOS app through the open command instead of executing the path directly, which lets
 * it start .app bundles. The path is normalized to the OS separator first.
 */
using System.Diagnostics;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Updater.Common.Services.Processes.Starters;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Starters
{
    public class MacProcessStarter : BaseService<MacProcessStarter>, IProcessStarter
    {
        public MacProcessStarter(IRuntimeContext runtimeContext) : base(runtimeContext)
        {
        }
        
        public override void Initialize()
        {
            base.Initialize();
        }

        public void Start<TPath>(TPath processPath, string arguments) where TPath : IPath
        {
            var path = ProcessStarterHelper.SanitizeProcessPath(processPath.ToString());
            // -a names the application, -n opens a new instance even if one is already running,
            // and everything after --args is passed to the app. The arguments are inserted as
            // given, with no extra quoting.
            var startInfo = new ProcessStartInfo
            {
                FileName = "open",
                Arguments = $"-a \"{path}\" -n --args {arguments}",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path),
                CreateNoWindow = true
            };

            using var process = new Process
            {
                StartInfo = startInfo
            };
            process.Start();
        }
    }
}
