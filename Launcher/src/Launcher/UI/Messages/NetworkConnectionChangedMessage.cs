/*
 * Carries the new network connectivity state to subscribers.
 */
namespace Launcher.UI.Messages;

public class NetworkConnectionChangedMessage : MessageBase
{
    public bool isConnected { get; init; }
}
