/*
 * Declares the typed handler contract for update operations. Each handler takes one operation
 * type, performs it under the shared update options, and reports how much progress that operation
 * accounts for. The file also lists why a patch application can fail.
 */
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.Models.Patches;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Updates.Operations;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Updates.Handlers
{
    public interface
    IUpdateOperationHandler<in T, TResult> :
        IUpdateOperationHandler
        where T: IUpdateOperation
    {
        Task<TResult> HandleAsync(UpdateProcessorOptions options, T operation, CancellationToken token);

        Task<double> CalculateRequiredProgressAsync(T operation, CancellationToken token);
    }

    /// <summary>
    /// Patch application fails when the patch manifest, the target build manifest or an artifact
    /// cannot be fetched.
    /// </summary>
    public enum ApplyPatchOperationError
    {
        None = 0,
        CannotFetchPatchManifest,
        CannotFetchBuildManifest,
        CannotDownloadArtifact
    }
}
