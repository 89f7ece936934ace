/*
 * Models file paths as absolute or relative objects, so the file service can tell which ones to
 * join to the base folder. Also holds the fixed file and folder names used on disk and in remote
 * URLs. Joining goes through Path.Combine, and extensions are appended after a dot.
 */
namespace CalviTor.Patch.Core.IO.Paths
{
    /// <summary>
    /// A file system path; ToString gives its text.
    /// </summary>
    public interface IPath
    {
    }

    public class AbsolutePath : IPath
    {
        private readonly string _path;

        public AbsolutePath(string path)
        {
            _path = path;
        }

        public AbsolutePath Combine(RelativePath relativePath)
        {
            // Path.Combine returns the relative part alone when that part is rooted, so a rooted
            // text replaces this path.
            return new AbsolutePath(Path.Combine(_path, relativePath.ToString()));
        }

        public AbsolutePath AppendExtension(string extension)
        {
            // Example: "data/file" with "buffer" gives "data/file.buffer".
            return new AbsolutePath(_path + "." + extension);
        }

        public override string ToString() => _path;
    }

    /// <summary>
    /// The root that relative paths resolve against.
    /// </summary>
    public class BasePath : AbsolutePath
    {
        /// <summary>
        /// GetFullPath resolves a relative text against the process's current folder at
        /// construction, so later changes to the current folder do not move the base.
        /// </summary>
        public BasePath(string path) : base(Path.GetFullPath(path))
        {
        }
    }

    public class RelativePath : IPath
    {
        /// <summary>
        /// The root itself.
        /// </summary>
        public static readonly RelativePath CurrentFolder = new RelativePath(string.Empty);

        private readonly string _path;

        public RelativePath(string path)
        {
            _path = path;
        }

        public RelativePath AppendExtension(string extension)
        {
            return new RelativePath(_path + "." + extension);
        }

        /// <summary>
        /// Lets string constants such as the PathConstants names be passed where a RelativePath is
        /// expected.
        /// </summary>
        public static implicit operator RelativePath(string path) => new RelativePath(path);

        public override string ToString() => _path;
    }

    public static class PathConstants
    {
        public const string ConfigurationFileName = "config.json";
        public const string UserPreferencesFileName = "preferences.json";
        public const string UpdaterManifestFileName = "updater.json";
        public const string IndexManifestFileName = "index.json";
        public const string BuildManifestFileName = "build.json";
        public const string PatchManifestFileName = "patch.json";
        /// <summary>
        /// DeleteTombstones builds its "*.buffer" search pattern from this value.
        /// </summary>
        public const string BufferFileExtension = "buffer";
        public const string AppFolderName = "app";
        public const string LogsFolderName = "logs";
        public const string BuildsFolderName = "builds";
        public const string PatchesFolderName = "patches";
        public const string UpdaterFolderName = "updater";
        public const string ArtifactsFolderName = "artifacts";
    }

    public static class PathsUtility
    {
        public static BasePath GetCurrentDirectory()
        {
            // The current folder is read once, at the time of the call.
            return new BasePath(Directory.GetCurrentDirectory());
        }

        /// <summary>
        /// The folder name of the patch between two versions, for example "1.0.0_1.1.0".
        /// </summary>
        public static string GetPatchName(Versioning.IVersion from, Versioning.IVersion to)
        {
            return $"{from}_{to}";
        }
    }
}
