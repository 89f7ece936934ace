/*
 * Adds no behaviour of its own: it forwards the context and handlers to UpdateProcessor, so any
 * parallelism comes from the handlers it is given.
 */
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Updater.Updates.Handlers;

namespace CalviTor.Patch.Core.Updater.Plus.Updates
{
    public class ParallelUpdateProcessor : UpdateProcessor
    {
        public ParallelUpdateProcessor(IRuntimeContext context, 
                                       IRepairOperationHandler repairHandler,
                                       IApplyPatchOperationHandler applyPatchHandler) 
                                        : base(context, repairHandler, applyPatchHandler) { }
    }
}
