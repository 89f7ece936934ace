using System.Collections.Generic;
using System.Linq;
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Updater.Updates.Operations;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Updates
{
    /// <summary>
    /// Plans the chain of index patches from the local version to the target, or one repair to the
    /// target when there is no local version, patches are skipped, no chain exists, the chain is
    /// longer than allowed (a limit of 0 sets none) or, when asked, bigger than the target build.
    /// </summary>
    public class UpdatePolicy : BaseService<UpdatePolicy>, IUpdatePolicy
    {
        private IVersionService _versionService;

        public UpdatePolicy(IRuntimeContext context) : base(context)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            _versionService = GetService<IVersionService>();
        }

        public Result<UpdatePlan, UpdatePolicyError> CalculatePlan(IndexManifest indexManifest, UpdateProcessorOptions options)
        {
            var targetBuild = indexManifest.Builds.FirstOrDefault(build => Parse(build.Version).IsEqual(options.TargetVersion));
            if (targetBuild == null)
            {
                return UpdatePolicyError.TargetBuildDoesNotExist;
            }

            var plan = new UpdatePlan();
            var chain = options.LocalVersion.HasValue && !options.SkipPatches
                ? FindPatchChain(indexManifest, options.LocalVersion.Value, options.TargetVersion)
                : null;

            if (chain == null
                || (options.MaximumAmountOfPatchesBeforeSkipping > 0 && chain.Count > options.MaximumAmountOfPatchesBeforeSkipping)
                || (options.SkipPatchesIfTheirSizeIsBiggerThanRepair && chain.Sum(patch => patch.Size) > targetBuild.Size))
            {
                plan.Operations.Add(new RepairToVersionOperation(options.TargetVersion));
                return plan;
            }

            foreach (var patch in chain)
            {
                plan.Operations.Add(new ApplyPatchOperation(Parse(patch.From), Parse(patch.To)));
            }

            return plan;
        }

        /// <summary>
        /// Follows the patches from one version to the next; null when the target is not reached.
        /// </summary>
        private List<IndexPatch> FindPatchChain(IndexManifest indexManifest, IVersion from, IVersion to)
        {
            var chain = new List<IndexPatch>();
            var current = from;
            while (!current.IsEqual(to))
            {
                var next = indexManifest.Patches.FirstOrDefault(patch => Parse(patch.From).IsEqual(current));
                if (next == null || chain.Count == indexManifest.Patches.Count)
                {
                    return null;
                }

                chain.Add(next);
                current = Parse(next.To);
            }

            return chain;
        }

        private IVersion Parse(string version) => _versionService.Parse(version);
    }
}
