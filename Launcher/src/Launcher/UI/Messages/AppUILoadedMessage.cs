/*
 * Payload-free message; its type alone is what recipients react to.
 */
namespace Launcher.UI.Messages;

public class AppUILoadedMessage : MessageBase
{

}
