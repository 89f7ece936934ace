/*
 * An update operation that holds the version to roll back from and the version to roll back to,
 * both set at construction.
 */
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Updates.Operations
{
    public class RollbackPatchOperation : IUpdateOperation
    {
        public readonly IVersion From;
        public readonly IVersion To;

        public RollbackPatchOperation(IVersion from, IVersion to)
        {
            From = from;
            To = to;
        }
    }
}
