/*
 * An update operation that holds one value, the version to repair to, set at construction.
 */
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Updates.Operations
{
    public class RepairToVersionOperation : IUpdateOperation
    {
        public readonly IVersion To;

        public RepairToVersionOperation(IVersion to)
        {
            To = to;
        }
    }
}
