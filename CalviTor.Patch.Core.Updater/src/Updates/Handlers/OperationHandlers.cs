/*
 * Declares the handler contracts the update processor dispatches to: a repair handler turns a
 * RepairToVersionOperation into ok or a RepairOperationError, and a patch handler gives
 * ApplyPatchOperationSuccess or an ApplyPatchOperationError.
 */
using CalviTor.Patch.Core.Updater.Updates.Operations;

namespace CalviTor.Patch.Core.Updater.Updates.Handlers
{
    /// <summary>
    /// Any handler of update operations.
    /// </summary>
    public interface IUpdateOperationHandler
    {
    }

    public interface IRepairOperationHandler :
        IUpdateOperationHandler<RepairToVersionOperation, Result<RepairOperationError>>
    {
    }

    public interface IApplyPatchOperationHandler :
        IUpdateOperationHandler<ApplyPatchOperation, Result<ApplyPatchOperationSuccess, ApplyPatchOperationError>>
    {
    }

    public struct ApplyPatchOperationSuccess
    {
    }
}
