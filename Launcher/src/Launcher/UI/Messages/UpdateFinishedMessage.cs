/*
 * Carries an update's result or processor error, plus a flag marking cancellation.
 */
namespace Launcher.UI.Messages;

using CalviTor.Patch.Core;
using CalviTor.Patch.Core.Updater.Updates;

public class UpdateFinishedMessage : MessageBase
{
    public Result<UpdateProcessingResult, UpdateProcessorError> result { get; init; }
    public bool IsCancelled { get; init; }
}
