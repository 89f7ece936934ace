/*
 * Outcome of an update check: success, local and remote versions, whether an update is needed, and
 * the previous version.
 */
namespace Launcher.UI.Messages;

public class UpdateCheckFinishedMessage : MessageBase
{
    public bool Success { get; init; }
    public string? LocalVersion { get; init; }
    public string? RemoteVersion { get; init; }
    public bool NeedsUpdate { get; init; }
    public string? PreviousVersion { get; init; }
}
