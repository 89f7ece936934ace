/*
 * Rebuilds a file by applying a delta to its old content with Octodiff.
 */
using CalviTor.Patch.Core.Diffing;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using Octodiff;

namespace CalviTor.Patch.Octodiff
{
    /// <summary>
    /// Applies deltas with the Octodiff library.
    /// </summary>
    public class OctodiffDiffingService : BaseService<OctodiffDiffingService>, IDiffingService
    {
        public OctodiffDiffingService(IRuntimeContext context) : base(context)
        {
        }

        public void ApplyPatch(Stream old, Stream output, Stream patch)
        {
            // Octodiff takes the delta before the output, so the arguments are reordered from this
            // method's old, output, patch order.
            DeltaApplier.Apply(old, patch, output);
        }
    }
}
