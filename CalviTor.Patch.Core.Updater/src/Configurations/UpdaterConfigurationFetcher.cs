/*
 * Resolves the updater configuration by reading the local configuration file at the path given by
 * the updater path service. If that read yields nothing, it returns an in-code default. If the
 * local file names a remote configuration URL, it fetches that remote file and prefers it.
 * Initialize must run before FetchAsync, because it resolves the path service that FetchAsync
 * reads.
 */
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.Configurations.Fetchers;
using CalviTor.Patch.Core.Configurations.Shared;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Serialization;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Updater.IO.Paths;

namespace CalviTor.Patch.Core.Updater.Configurations
{
    public class UpdaterConfigurationFetcher :
        BaseService<UpdaterConfigurationFetcher>,
        IConfigurationFetcher<UpdaterConfiguration>
    {
        private IFileService _fileService = null;
        private IUpdaterPathService _pathService = null;
        private IDownloadService _downloadService = null;
        private IJsonSerializationService _serializationService = null;

        public UpdaterConfigurationFetcher(IRuntimeContext context) : base(context)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            _fileService = GetService<IFileService>();
            _pathService = GetService<IUpdaterPathService>();
            _downloadService = GetService<IDownloadService>();
            _serializationService = GetService<IJsonSerializationService>();
        }

        public async Task<Optional<UpdaterConfiguration>> FetchAsync(CancellationToken token)
        {
            // FIRST, we load the local configuration file, if exists.
            var localFetcher = new LocalConfigurationFetcher<UpdaterConfiguration>(RuntimeContext, _pathService.GetConfigurationFilePath());
            // A fresh fetcher is built and initialized on every call before it is used.
            localFetcher.Initialize();
            var local = await localFetcher.FetchAsync(token);
            if (!local.HasValue)
            {
                Logger.Warning($"No local configuration found, default configuration applied. This may not be intentional!");
                // A missing local file is not treated as an error: the caller gets the value built
                // by LoadDefaultConfiguration, and the remote step is never reached in this case.
                return LoadDefaultConfiguration();
            }

            // IF we have a remote configuration URL specified in the local configuration file, we try to fetch from there
            if (!string.IsNullOrWhiteSpace(local.Value.RemoteConfiguration?.ConfigurationFileUrl))
            {
                Logger.Info($"Local Configuration URL found: [{local.Value.RemoteConfiguration.ConfigurationFileUrl}]");

                var remoteFetcher = new RemoteConfigurationFetcher<UpdaterConfiguration>(RuntimeContext, HttpAbsoluteUrl.From(local.Value.RemoteConfiguration.ConfigurationFileUrl));
                remoteFetcher.Initialize();
                var remote = await remoteFetcher.FetchAsync(token);

                // The remote result replaces the local one whole rather than being merged; if the
                // remote fetch yields no value, the local configuration read earlier is returned
                // as is.
                return remote.HasValue ? remote : local;
            }

            return local;
        }

        /// <summary>
        /// Builds a configuration whose four sections each hold a newly constructed instance, so
        /// readers of these sections do not meet nulls.
        /// </summary>
        private UpdaterConfiguration LoadDefaultConfiguration()
        {
            var configuration = new UpdaterConfiguration();

            configuration.RuntimeConfiguration = new RuntimeConfiguration();
            configuration.RemoteConfiguration = new RemoteConfiguration();
            configuration.ApplicationsConfiguration = new TargetApplicationsConfiguration();
            configuration.TargetUpdaterConfiguration = new TargetUpdaterConfiguration();

            Logger.Debug("Default configuration loaded");

            return configuration;
        }
    }
}
