/*
 * Payload-free message; its type alone marks that an update began.
 */
namespace Launcher.UI.Messages;

public class UpdateStartedMessage : MessageBase
{

}
