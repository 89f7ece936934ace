/*
 * Settings for relaunching the updater itself. Automatic restart and closing on application launch
 * both default to true; name and arguments start null.
 */
using CalviTor.Patch.Core.Configurations;

namespace CalviTor.Patch.Core.Updater.Configurations
{
    public class TargetUpdaterConfiguration : IConfiguration
    {
        public bool AutomaticRestart { get; set; } = true;
        public bool CloseOnApplicationLaunch { get; set; } = true;
        public string UpdaterName { get; set; }
        public string UpdaterArguments { get; set; }
    }
}
