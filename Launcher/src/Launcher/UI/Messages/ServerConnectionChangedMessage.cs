/*
 * Carries the new server connection state to subscribers.
 */
namespace Launcher.UI.Messages;

public class ServerConnectionChangedMessage : MessageBase
{
    public bool isConnected { get; init; }
}
