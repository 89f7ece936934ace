/*
 * Chooses a privileges setter at run time from the current operating system and passes the file
 * path to it. The Windows, macOS and Linux setters are created once in the constructor and reused
 * on every call.
 */
using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Privileges
{
    public class CrossPlatformPrivilegesSetter : IPrivilegesSetter
    {
        private readonly WindowsPrivilegesSetter _windowsPrivilegesSetter;
        private readonly MacPrivilegesSetter _macPrivilegesSetter;
        private readonly LinuxPrivilegesSetter _linuxPrivilegesSetter;

        public CrossPlatformPrivilegesSetter()
        {
            _windowsPrivilegesSetter = new WindowsPrivilegesSetter();
            _macPrivilegesSetter = new MacPrivilegesSetter();
            _linuxPrivilegesSetter = new LinuxPrivilegesSetter();
        }
        public void SetExecutingPrivileges<TPath>(TPath filePath) where TPath : IPath
        {
            if (OperatingSystem.IsWindows())
            {
                _windowsPrivilegesSetter.SetExecutingPrivileges(filePath);
            }
            else if (OperatingSystem.IsMacOS())
            {
                _macPrivilegesSetter.SetExecutingPrivileges(filePath);
            }
            else if (OperatingSystem.IsLinux())
            {
                _linuxPrivilegesSetter.SetExecutingPrivileges(filePath);
            }
            else
            {
                // Any other operating system has no setter, so the call throws
                // NotSupportedException instead of leaving the file unchanged without notice.
                throw new NotSupportedException();
            }
        }
    }
}
