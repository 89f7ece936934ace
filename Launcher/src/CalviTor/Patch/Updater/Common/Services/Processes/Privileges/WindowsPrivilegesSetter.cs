using System.Diagnostics;
using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Privileges
{
    public class WindowsPrivilegesSetter : IPrivilegesSetter
    {
        public void SetExecutingPrivileges<TPath>(TPath filePath) where TPath : IPath
        {
            var path = filePath.ToString();
            
            // icacls grants the built-in Users group Read and execute (RX) rights on the file. The
            // command is waited for, so the rights are in place when this returns.
            var startInfo = new ProcessStartInfo
            {
                FileName = "ICACLS",
                Arguments = "\"" + path + "\" /grant \"Users\":RX",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path),
                CreateNoWindow = true
            };
            
            using var process = new Process
            {
                StartInfo = startInfo
            };
            process.Start();
            process.WaitForExit();
        }
    }
}
