/*
 * Declares the update processor, which carries out a given update plan under a set of options,
 * together with those options and the error values it can return.
 */
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Updates
{
    public interface IUpdateProcessor : IService
    {
        Task<Result<UpdateProcessingResult, UpdateProcessorError>> UpdateAsync(
            UpdateProcessorOptions options,
            UpdatePlan plan,
            CancellationToken token
        );
    }

    public struct UpdateProcessorOptions
    {
        /// <summary>
        /// LocalVersion is wrapped in Optional, so options can be built with no known local
        /// version; TargetVersion has no such wrapper.
        /// </summary>
        public Optional<IVersion> LocalVersion;
        public IVersion           TargetVersion;

        public bool ReuseAlreadyExistingFiles;
        public bool DeleteFilesNotContainedInTargetVersion;

        public bool SkipPatches;
        public uint MaximumAmountOfPatchesBeforeSkipping;
        public bool SkipPatchesIfTheirSizeIsBiggerThanRepair;

        /// <summary>
        /// This relative name has the same type that
        /// IUpdaterPathService.GetApplicationSubfolderPath takes to build an absolute subfolder
        /// path.
        /// </summary>
        public RelativePath ApplicationSubfolderName;
    }

    public enum UpdateProcessorError
    {
        None = 0,
        NoUpdatePlanProvided,
        /// <summary>
        /// An operation of the plan failed.
        /// </summary>
        UpdateProcessorFailed,
        /// <summary>
        /// No plan could be calculated.
        /// </summary>
        Planning,
        InternalError,
    }
}
