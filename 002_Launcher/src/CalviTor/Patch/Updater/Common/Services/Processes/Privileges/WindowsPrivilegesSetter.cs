using System.Diagnostics;
using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Privileges
{
    public class WindowsPrivilegesSetter : IPrivilegesSetter
    {
        public void SetExecutingPrivileges<TPath>(TPath filePath) where TPath : IPath
        {
            var path = filePath.ToString();
            
            // icacls grants the built-in Users group Modify (M) rights on the file. The command is
            // started without waiting, so the rights may not be in place when this returns.
            var startInfo = new ProcessStartInfo
            {
                FileName = "ICACLS",
                Arguments = "\"" + path + "\" /grant \"Users\":M",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path),
                CreateNoWindow = true
            };
            
            new Process
            {
                StartInfo = startInfo
            }.Start();
        }
    }
}
