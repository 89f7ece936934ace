/*
 * Payload-free message; recipients register on its type and nothing else.
 */
namespace Launcher.UI.Messages;

public class CloseAppMessage : MessageBase
{
}
