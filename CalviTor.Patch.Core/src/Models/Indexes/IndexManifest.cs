using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Models.Indexes
{
    /// <summary>
    /// What the workspace offers: builds oldest first, the patches between them and the launcher's
    /// own version.
    /// </summary>
    public class IndexManifest
    {
        public List<IndexBuild> Builds { get; set; } = new List<IndexBuild>();
        public List<IndexPatch> Patches { get; set; } = new List<IndexPatch>();
        public IndexUpdater AvailableUpdater { get; set; }

        public Optional<IVersion> GetLastBuildVersion(IVersionService versionService)
        {
            return Builds.Count == 0 ? Optional<IVersion>.None() : Optional<IVersion>.Some(versionService.Parse(Builds[^1].Version));
        }

        /// <summary>
        /// The build listed before the given one; none when it is the first or not listed.
        /// </summary>
        public Optional<IVersion> GetPreviousBuildVersion(IVersionService versionService, IVersion version)
        {
            var index = Builds.FindIndex(build => versionService.Parse(build.Version).IsEqual(version));
            return index > 0 ? Optional<IVersion>.Some(versionService.Parse(Builds[index - 1].Version)) : Optional<IVersion>.None();
        }
    }

    public class IndexBuild
    {
        public string Version { get; set; }
        /// <summary>The sum of the build's compressed artifact sizes.</summary>
        public long Size { get; set; }
    }

    public class IndexPatch
    {
        public string From { get; set; }
        public string To { get; set; }
        public long Size { get; set; }
    }

    public class IndexUpdater
    {
        public string Version { get; set; }
    }
}
