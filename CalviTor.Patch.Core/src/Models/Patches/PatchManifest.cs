namespace CalviTor.Patch.Core.Models.Patches
{
    /// <summary>
    /// Turns the files of one build into those of the next.
    /// </summary>
    public class PatchManifest
    {
        public string VersionFrom { get; set; }
        public string VersionTo { get; set; }
        /// <summary>The sum of the compressed sizes of the patch's artifacts.</summary>
        public long ArtifactsSize { get; set; }
        public List<PatchAddOperation> AddOperations { get; set; } = new List<PatchAddOperation>();
        public List<PatchUpdateOperation> UpdateOperations { get; set; } = new List<PatchUpdateOperation>();
        public List<PatchDeleteOperation> DeleteOperations { get; set; } = new List<PatchDeleteOperation>();
    }

    /// <summary>
    /// A new file; its artifact is in the target build's artifacts.
    /// </summary>
    public class PatchAddOperation
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public long CompressedSize { get; set; }
        public string ArtifactName { get; set; }
    }

    /// <summary>
    /// A changed file; its artifact is a gzip-compressed delta in the patch's artifacts.
    /// </summary>
    public class PatchUpdateOperation
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string ArtifactName { get; set; }
    }

    public class PatchDeleteOperation
    {
        public string Path { get; set; }
    }
}
