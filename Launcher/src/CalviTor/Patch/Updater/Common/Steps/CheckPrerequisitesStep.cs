/*
 * Bundles the network check and the base-folder write check into one step. The compound base
 * starts both together, so their order here does not sequence them.
 */
using CalviTor.Patch.Updater.Common;

namespace CalviTor.Patch.Updater.Common.Steps
{
    public class CheckPrerequisitesStep : CompoundProcessingStep
    {
        public CheckPrerequisitesStep(UpdaterRuntimeContext context)
        {
            AddStep(new CheckNetworkStep(context));
            AddStep(new CheckIfCanWriteInDirectoriesStep(context));
        }
    }
}
