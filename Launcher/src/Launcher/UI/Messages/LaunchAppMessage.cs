/*
 * Payload-free message whose type alone is the signal.
 */
namespace Launcher.UI.Messages;

public class LaunchAppMessage : MessageBase
{
    
}
