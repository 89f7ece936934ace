/*
 * Extends the general path service with updater-specific locations: configuration, preferences and
 * manifest files, plus per-application subfolders.
 */
using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Core.Updater.IO.Paths
{
    public interface IUpdaterPathService :
        IPathService
    {
        AbsolutePath GetConfigurationFilePath();

        AbsolutePath GetPreferencesFilePath();

        AbsolutePath GetUpdaterManifestFilePath();

        AbsolutePath GetApplicationSubfolderPath(RelativePath applicationSubfolderName);
    }
}
