/*
 * Lists the launcher's own files at one version and finds one by relative path with the shared
 * lookup, which treats "\" and "/" alike.
 */
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Models.Builds;

namespace CalviTor.Patch.Core.Models.SelfUpdates
{
    /// <summary>
    /// The launcher's own files at one version.
    /// </summary>
    public class SelfUpdateManifest
    {
        public string Version { get; set; }
        public List<FileManifest> Files { get; set; } = new List<FileManifest>();

        public Optional<FileManifest> TryGetFileManifestByPath(RelativePath path)
        {
            return FileManifests.Find(Files, path);
        }
    }
}
