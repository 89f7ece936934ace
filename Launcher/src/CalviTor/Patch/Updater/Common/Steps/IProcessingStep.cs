/*
 * One unit of launcher work, run asynchronously and cancellable by token.
 */
namespace CalviTor.Patch.Updater.Common.Steps
{
    public interface IProcessingStep
    {
        System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken token);
    }
}
