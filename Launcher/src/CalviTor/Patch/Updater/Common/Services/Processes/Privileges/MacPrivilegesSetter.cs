/*
 * Prepares a macOS application bundle for launch by running three command-line tools in turn.
 * First xattr removes the quarantine attribute from the bundle, then chmod +x marks the bundle
 * folder executable, and then the binary inside it. Each command runs with the bundle's parent
 * folder as its working directory, and each is waited for before the next one starts.
 */
using System.Diagnostics;
using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Privileges
{
    public class MacPrivilegesSetter : IPrivilegesSetter
    {
        public void SetExecutingPrivileges<TPath>(TPath filePath) where TPath : IPath
        {
            var path = filePath.ToString();
            
            // The binary name is the bundle's file name with .app removed, so /Apps/Game.app gives
            // Game.
            string appName = Path.GetFileName(path).Replace(".app", string.Empty);

            var removeQuarantineStartInfo = new ProcessStartInfo
            {
                FileName = "xattr",
                Arguments = "-d com.apple.quarantine \"" + path + "\"",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path),
                CreateNoWindow = true
            };
            
            var chmodAppStartInfo = new ProcessStartInfo
            {
                FileName = "chmod",
                Arguments = "+x \"" + path + "\"",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path),
                CreateNoWindow = true
            };

            // In that example the inner binary is /Apps/Game.app/Contents/MacOS/Game. The path is
            // joined with forward slashes, which is the separator macOS uses.
            var executablePath = path + "/Contents/MacOS/" + appName;
            
            var chmodStartInfo = new ProcessStartInfo
            {
                FileName = "chmod",
                Arguments = "+x \"" + executablePath + "\"",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path),
                CreateNoWindow = true
            };
            
            // The three commands run one after the other, each waited for. The quarantine attribute
            // is removed from the bundle, and then the bundle and its inner binary are marked executable.
            using (var process = new Process
            {
                StartInfo = removeQuarantineStartInfo
            })
            {
                process.Start();
                // Exit codes are not read, so a failing command does not stop the commands after
                // it.
                process.WaitForExit();
            }
            
            using (var process = new Process
            {
                StartInfo = chmodAppStartInfo
            })
            {
                process.Start();
                process.WaitForExit();
            }
            
            using (var process = new Process
            {
                StartInfo = chmodStartInfo
            })
            {
                process.Start();
                process.WaitForExit();
            }
        }
    }
}
