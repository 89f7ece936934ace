/*
 * Reports whether a local version exists and its string, "none" by default.
 */
namespace Launcher.UI.Messages;

public class AppInitializedMessage : MessageBase
{
    public bool localVersionFound { get; init; } = false;
    public string localVersion { get; init; } = "none";
}
