/*
 * Base for launcher messages; Broadcast forwards any of them to the shared Messenger channel.
 */
namespace Launcher.UI.Messages;

using Launcher.UI.Core;

public abstract class MessageBase
{
    public static void Broadcast<TMessage>(TMessage message) where TMessage : MessageBase
    {
        Messenger.Send(message);
    }
}
