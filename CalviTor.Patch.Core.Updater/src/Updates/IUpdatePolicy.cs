/*
 * Declares the policy that turns an index manifest and update options into an update plan, failing
 * only when the target build does not exist.
 */
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Updater.Updates
{
    public interface IUpdatePolicy : IService
    {
        Result<UpdatePlan, UpdatePolicyError> CalculatePlan(IndexManifest indexManifest, UpdateProcessorOptions options);
    }

    public enum UpdatePolicyError
    {
        TargetBuildDoesNotExist,
    }
}
