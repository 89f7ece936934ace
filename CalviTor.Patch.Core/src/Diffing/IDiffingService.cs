using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Diffing
{
    public interface IDiffingService : IService
    {
        /// <summary>
        /// Writes into output the file that the patch makes of the old one.
        /// </summary>
        void ApplyPatch(Stream old, Stream output, Stream patch);
    }
}
