/*
 * Starts an external program with the starter that matches the current operating system, then
 * writes a debug log entry with the path and the arguments. The three platform starters are built
 * in the constructor from the same runtime context, and each call goes straight through to one of
 * them.
 */
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Updater.Common.Services.Processes.Starters;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Starters
{
    public class CrossPlatformProcessStarter : BaseService<CrossPlatformProcessStarter>, IProcessStarter
    {
        private readonly WindowsProcessStarter _windowsProcessStarter;
        private readonly MacProcessStarter _macProcessStarter;
        private readonly LinuxProcessStarter _linuxProcessStarter;
        
        public CrossPlatformProcessStarter(IRuntimeContext runtimeContext) : base(runtimeContext)
        {
            _windowsProcessStarter = new WindowsProcessStarter(runtimeContext);
            _macProcessStarter = new MacProcessStarter(runtimeContext);
            _linuxProcessStarter = new LinuxProcessStarter(runtimeContext);
        }

        /// <summary>
        /// Only the base service initialization runs here; the inner platform starters are not
        /// initialized by this call.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
        }

        public void Start<TPath>(TPath processPath, string arguments) where TPath : IPath
        {
            if (OperatingSystem.IsWindows())
            {
                _windowsProcessStarter.Start(processPath, arguments);
            }
            else if (OperatingSystem.IsMacOS())
            {
                _macProcessStarter.Start(processPath, arguments);
            }
            else if (OperatingSystem.IsLinux())
            {
                _linuxProcessStarter.Start(processPath, arguments);
            }
            else
            {
                throw new NotSupportedException();
            }
            
            // This entry is written only after the platform starter returns without throwing. On
            // an unsupported operating system the exception is thrown first, so nothing is logged.
            Logger.Debug($"Started [{processPath}] process with [{arguments}] arguments.");
        }
    }
}
