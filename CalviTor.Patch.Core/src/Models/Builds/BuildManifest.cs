using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Core.Models.Builds
{
    public class FileManifest
    {
        /// <summary>Relative to the application folder, with "/" between folders.</summary>
        public string Path { get; set; }
        public long Size { get; set; }
        public long CompressedSize { get; set; }
        /// <summary>Lowercase hex SHA-256 of the uncompressed content.</summary>
        public string Hash { get; set; }
        /// <summary>The gzip-compressed file's name in the artifacts folder.</summary>
        public string ArtifactName { get; set; }
    }

    public class BuildManifest
    {
        public string BuildVersion { get; set; }
        public List<FileManifest> Files { get; set; } = new List<FileManifest>();

        public Optional<FileManifest> TryGetFileManifestByPath(RelativePath path)
        {
            return FileManifests.Find(Files, path);
        }
    }

    public static class FileManifests
    {
        public static Optional<FileManifest> Find(List<FileManifest> files, RelativePath path)
        {
            var wanted = path.ToString().Replace('\\', '/');
            return files.FirstOrDefault(file => file.Path.Replace('\\', '/') == wanted);
        }
    }
}
