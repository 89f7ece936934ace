using System.Diagnostics;
using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Privileges
{
    public class LinuxPrivilegesSetter : IPrivilegesSetter
    {
        public void SetExecutingPrivileges<TPath>(TPath filePath) where TPath : IPath
        {
            var path = filePath.ToString();

            // The path is wrapped in double quotes so that spaces survive. chmod is not awaited,
            // so the execute bit may not be set yet when this returns.
            var startInfo = new ProcessStartInfo
            {
                FileName = "chmod",
                Arguments = "+x \"" + path + "\"",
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
