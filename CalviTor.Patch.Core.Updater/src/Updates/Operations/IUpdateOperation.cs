/*
 * Defines the steps of an update plan; a patch step records the version it starts from and the
 * version it leads to, both fixed at construction.
 */
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Updates.Operations
{
    /// <summary>
    /// One step of an update plan.
    /// </summary>
    public interface IUpdateOperation
    {
    }

    public class ApplyPatchOperation : IUpdateOperation
    {
        public readonly IVersion From;
        public readonly IVersion To;

        public ApplyPatchOperation(IVersion from, IVersion to)
        {
            From = from;
            To = to;
        }
    }
}
