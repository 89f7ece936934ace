using CalviTor.Patch.Core.Loggers;

namespace CalviTor.Patch.Core.Configurations.Shared
{
    public class RuntimeConfiguration : IConfiguration
    {
        public bool DebugMode { get; set; }
        public LoggingLevel LogLevel { get; set; } = LoggingLevel.Info;
    }

    public class RemoteConfiguration : IConfiguration
    {
        /// <summary>
        /// The address that workspace paths such as index.json are relative to.
        /// </summary>
        public string RemoteWorkspaceUrl { get; set; }

        /// <summary>
        /// Where a newer copy of the whole configuration can be downloaded; empty for none.
        /// </summary>
        public string ConfigurationFileUrl { get; set; }
    }
}
