/*
 * Delivers patch notes and whether they came online or from a local copy.
 */
namespace Launcher.UI.Messages;

using Launcher.UI.Models;

public class PatchNodeMessage : MessageBase
{
    public PatchNotes patchNotes;
    public bool onlineAvailable = false;
    
}
