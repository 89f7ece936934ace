using System.Diagnostics;
using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Privileges
{
    public class LinuxPrivilegesSetter : IPrivilegesSetter
    {
        public void SetExecutingPrivileges<TPath>(TPath filePath) where TPath : IPath
        {
            var path = filePath.ToString();

            // The path is wrapped in double quotes so that spaces survive. chmod is waited for, so
            // the execute bit is set when this returns.
            var startInfo = new ProcessStartInfo
            {
                FileName = "chmod",
                Arguments = "+x \"" + path + "\"",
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
