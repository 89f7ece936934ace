using System.Collections.Generic;
using CalviTor.Patch.Core.Updater.Updates.Operations;

namespace CalviTor.Patch.Core.Updater.Updates
{
    public class UpdatePlan
    {
        /// <summary>
        /// Run in this order; empty when the local version is already the target.
        /// </summary>
        public List<IUpdateOperation> Operations { get; } = new List<IUpdateOperation>();
    }

    public struct UpdateProcessingResult
    {
    }
}
