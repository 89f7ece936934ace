/*
 * Holds no fields, so a successful self-update processing result carries only the fact that it
 * succeeded.
 */
namespace CalviTor.Patch.Core.Updater.SelfUpdates
{
    public struct SelfUpdateProcessingResult
    {
    }
}
