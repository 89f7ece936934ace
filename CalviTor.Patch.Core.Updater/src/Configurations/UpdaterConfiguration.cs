/*
 * Root configuration object that groups the runtime, remote, target-application and target-updater
 * sections into one IConfiguration. Each section is a settable property and stays null until it is
 * assigned.
 */
using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.Configurations.Shared;

namespace CalviTor.Patch.Core.Updater.Configurations
{
    public class UpdaterConfiguration : IConfiguration
    {
        public RuntimeConfiguration RuntimeConfiguration { get; set; }
        public RemoteConfiguration RemoteConfiguration { get; set; }
        public TargetApplicationsConfiguration ApplicationsConfiguration { get; set; }
        public TargetUpdaterConfiguration TargetUpdaterConfiguration { get; set; }
    }
}
