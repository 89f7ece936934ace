/*
 * Executes an update plan in two passes, and a null plan is an error before any work starts. The
 * first pass asks each operation's handler for its progress weight and sets the progress range
 * from 0 to their sum. The second pass runs the operations in plan order and stops at the first
 * one that does not return ok. Initialize must run before UpdateAsync, because the progress
 * service is only looked up there.
 */
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Updater.Updates.Handlers;
using CalviTor.Patch.Core.Updater.Updates.Operations;

namespace CalviTor.Patch.Core.Updater.Updates
{
    /// <summary>
    /// Runs the operations of a plan in order through their handlers. Cancellation is no error: it
    /// throws.
    /// </summary>
    public class UpdateProcessor : BaseService<UpdateProcessor>, IUpdateProcessor
    {
        private readonly IRepairOperationHandler _repairHandler;
        private readonly IApplyPatchOperationHandler _applyPatchHandler;
        private IProgressService _progressService;

        public UpdateProcessor(IRuntimeContext context, IRepairOperationHandler repairHandler, IApplyPatchOperationHandler applyPatchHandler) : base(context)
        {
            _repairHandler = repairHandler;
            _applyPatchHandler = applyPatchHandler;
        }

        public override void Initialize()
        {
            base.Initialize();
            _progressService = GetService<IProgressService>();
        }

        public async Task<Result<UpdateProcessingResult, UpdateProcessorError>> UpdateAsync(UpdateProcessorOptions options, UpdatePlan plan, CancellationToken token)
        {
            if (plan == null)
            {
                return UpdateProcessorError.NoUpdatePlanProvided;
            }

            // For example, a single repair of one file of 100 bytes compressed to 40 gives a
            // maximum of 140; an operation of any other type adds 0.
            var maximum = 0d;
            foreach (var operation in plan.Operations)
            {
                maximum += operation switch
                {
                    RepairToVersionOperation repair => await _repairHandler.CalculateRequiredProgressAsync(repair, token),
                    ApplyPatchOperation patch => await _applyPatchHandler.CalculateRequiredProgressAsync(patch, token),
                    _ => 0
                };
            }

            // Set before any operation runs, because the handlers raise progress as they work.
            _progressService.Set(0, maximum);

            foreach (var operation in plan.Operations)
            {
                // An operation type with no handler counts as a failure, so a plan holding one
                // fails at that step.
                var succeeded = operation switch
                {
                    RepairToVersionOperation repair => (await _repairHandler.HandleAsync(options, repair, token)).IsOk,
                    ApplyPatchOperation patch => (await _applyPatchHandler.HandleAsync(options, patch, token)).IsOk,
                    _ => false
                };

                if (!succeeded)
                {
                    // The handler's own error is not passed on: only the operation's type name is
                    // logged and every failure becomes UpdateProcessorFailed. Operations that
                    // already ran stay applied.
                    SynchronizedLogger<UpdateProcessor>.Error($"The operation [{operation.GetType().Name}] failed");
                    return UpdateProcessorError.UpdateProcessorFailed;
                }
            }

            return new UpdateProcessingResult();
        }
    }
}
