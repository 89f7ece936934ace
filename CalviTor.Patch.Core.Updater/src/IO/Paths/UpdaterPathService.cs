/*
 * Resolves the updater's file locations by joining fixed names onto the root path from the base
 * PathService. The configuration, user preferences and updater manifest files, application
 * subfolders and the logs folder all sit directly under that root, and log files sit inside the
 * logs folder.
 */
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Runtimes;

namespace CalviTor.Patch.Core.Updater.IO.Paths
{
    public class UpdaterPathService : PathService, IUpdaterPathService
    {
        public UpdaterPathService(IRuntimeContext context, BasePath basePath) : base(context, basePath)
        {
        }

        public AbsolutePath GetConfigurationFilePath()
        {
            return GetRootPath().Combine(PathConstants.ConfigurationFileName);
        }

        public AbsolutePath GetPreferencesFilePath()
        {
            return GetRootPath().Combine(PathConstants.UserPreferencesFileName);
        }

        public AbsolutePath GetUpdaterManifestFilePath()
        {
            return GetRootPath().Combine(PathConstants.UpdaterManifestFileName);
        }

        /// <summary>
        /// Virtual, so a subclass can place application subfolders elsewhere. By default the given
        /// relative name is joined onto the root.
        /// </summary>
        public virtual AbsolutePath GetApplicationSubfolderPath(RelativePath applicationSubfolderName)
        {
            return GetRootPath().Combine(applicationSubfolderName);
        }

        public override AbsolutePath GetLogFolderPath()
        {
            return GetRootPath().Combine(PathConstants.LogsFolderName);
        }

        /// <summary>
        /// Built on GetLogFolderPath, so an override of that method also moves every log file path.
        /// </summary>
        public override AbsolutePath GetLogFilePath(RelativePath logsFileName)
        {
            return GetLogFolderPath().Combine(logsFileName);
        }
    }
}
