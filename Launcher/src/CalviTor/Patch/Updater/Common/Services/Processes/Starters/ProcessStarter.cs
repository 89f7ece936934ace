/*
 * Declares the contract for starting a program, plus a helper that turns both kinds of slash into
 * the current OS separator.
 */
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Updater.Common.Services.Processes.Starters
{
    public interface IProcessStarter : IService
    {
        void Start<TPath>(TPath processPath, string arguments) where TPath : IPath;
    }

    public static class ProcessStarterHelper
    {
        /// <summary>
        /// For example, C:/Games\bin/x.exe becomes C:\Games\bin\x.exe on Windows and
        /// C:/Games/bin/x.exe on Linux or macOS.
        /// </summary>
        public static string SanitizeProcessPath(string path)
        {
            return path
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
