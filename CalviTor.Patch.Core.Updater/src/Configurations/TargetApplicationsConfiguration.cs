/*
 * Configuration data for the applications the updater can launch. Each entry holds a path,
 * arguments, display text and a default flag, and one switch controls whether the default
 * application starts automatically.
 */
using System.Collections.Generic;
using CalviTor.Patch.Core.Configurations;

namespace CalviTor.Patch.Core.Updater.Configurations
{
    public class TargetApplicationsConfiguration : IConfiguration
    {
        public bool AutomaticallyStartDefaultApplication { get; set; }
        public List<TargetApplication> Applications { get; set; }
    }

    public class TargetApplication
    {
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string DisplayText { get; set; }
        public bool IsDefault { get; set; }

        /// <summary>
        /// Returns DisplayText, which is null when it was never set.
        /// </summary>
        public override string ToString()
        {
            return DisplayText;
        }
    }
}
