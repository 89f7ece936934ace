/*
 * Reports a configuration load outcome; the configuration stays null unless set, so check Success
 * first.
 */
namespace Launcher.UI.Messages;

using CalviTor.Patch.Core.Updater.Configurations;

public class ConfigurationLoadedMessage : MessageBase
{
    public bool Success { get; init; }
    public UpdaterConfiguration updaterConfiguration { get; init; } = null;
}
