/*
 * Builds the updater's service container on top of CommonRuntimeContext. The constructor takes
 * services the base already provides, creates the updater-specific ones and wires their
 * dependencies. It registers each under its interface and then sets the process-wide instance.
 * Steps such as the prerequisite and update checks resolve these services through GetService, so
 * registration must finish before those steps are constructed. Logger setup is overridden to write
 * to both console and file at Debug level.
 */
using System.IO.Abstractions;
using Launcher.UI.Services;
using CalviTor.Patch.Core;
using CalviTor.Patch.Core.Compression;
using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.Configurations.Fetchers;
using CalviTor.Patch.Core.Diffing;
using CalviTor.Patch.Core.Hashing;
using CalviTor.Patch.Core.IO.Directories;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Manifests;
using CalviTor.Patch.Core.IO.Networks;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Localization;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Serialization;
using CalviTor.Patch.Core.Updater.Configurations;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.SelfUpdates;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Updater.Updates.Handlers;
using CalviTor.Patch.Core.Updater.Verifiers;
using CalviTor.Patch.Core.Versioning;
using CalviTor.Patch.Octodiff;
using CalviTor.Patch.Updater.Common.Services.Processes.Starters;
using CalviTor.Patch.Updater.Common.Services.Serialization;

namespace CalviTor.Patch.Updater.Common
{
    public class UpdaterRuntimeContext : CommonRuntimeContext
    {
        /// <summary>
        /// Created on first access from the current directory and the real file system. Every
        /// constructor call also overwrites it, so the most recently constructed context wins.
        /// </summary>
        private static UpdaterRuntimeContext _instance;
        public static UpdaterRuntimeContext Instance
        {
            get
            {
                _instance ??= new UpdaterRuntimeContext(PathsUtility.GetCurrentDirectory(), new FileSystem());
                return _instance;
            }
        }
        
        public UpdaterRuntimeContext(BasePath basePath, IFileSystem fileSystem) : base(basePath, fileSystem)
        {
            // These come from the base constructor, which runs first; they are fetched up front to
            // hand to the operation handlers below.
            var fileService = GetService<IFileService>();
            var compressionService = GetService<ICompressionService>();
            var hashingService = GetService<IHashingService>();
            var versionService = GetService<IVersionService>();
            var progressService = GetService<IProgressService>();

            // One UpdaterPathService object is registered under both IUpdaterPathService and
            // IPathService, so both lookups share the same instance and base path.
            var updaterPathService = new UpdaterPathService(this, basePath);
            RegisterService<IUpdaterPathService, UpdaterPathService>(updaterPathService);
            RegisterService<IPathService, UpdaterPathService>(updaterPathService);
            
            var jsonSerializationService = new JsonSerializationService(this, true);
            RegisterService<IJsonSerializationService, JsonSerializationService>(jsonSerializationService);

            var httpService = new HttpService(this);
            RegisterService<IHttpService, HttpService>(httpService);
            
            // Only the retrying wrapper is registered and given to the operation handlers; the
            // inner DownloadService is not reachable through the container.
            var retryDownloadService = new ResettingRetriableDownloadService(this, new DownloadService(this, "http://localhost", new DownloadMetrics()), 3);
            RegisterService<IDownloadService, ResettingRetriableDownloadService>(retryDownloadService);
            
            // The compound checker holds the two checkers registered below. CheckNetworkStep
            // queries it through INetworkChecker; how the two results are combined is decided
            // inside CompoundNetworkChecker.
            var networkChecker = new CompoundNetworkChecker(this);
            var awsChecker = new AwsNetworkChecker(this);
            var googleChecker = new GoogleNetworkChecker(this);
            networkChecker.RegisterChecker(awsChecker);
            networkChecker.RegisterChecker(googleChecker);
            RegisterService<INetworkChecker, CompoundNetworkChecker>(networkChecker);

            var manifestFetcher = new ManifestFetcher(this);
            RegisterService<IManifestFetcher, ManifestFetcher>(manifestFetcher);
            
            var updaterConfigFetcher = new UpdaterConfigurationFetcher(this);
            RegisterService<IConfigurationFetcher<UpdaterConfiguration>, UpdaterConfigurationFetcher>(updaterConfigFetcher);
            
            var localizationService = new LocalizationService(this);
            RegisterService<ILocalizationService, LocalizationService>(localizationService);
            
            var manifestProcessor = new ManifestProcessor(this);
            RegisterService<IManifestProcessor, ManifestProcessor>(manifestProcessor);
            
            var diffingService = new OctodiffDiffingService(this);
            RegisterService<IDiffingService, OctodiffDiffingService>(diffingService);
            
            var updatePolicy = new UpdatePolicy(this);
            RegisterService<IUpdatePolicy, UpdatePolicy>(updatePolicy);
            
            // The operation handlers are not registered. They receive their dependencies directly
            // and live only inside the UpdateProcessor, so every service passed to them must
            // already exist at this point.
            var repairOperationHandler = new RepairOperationHandler(manifestProcessor, retryDownloadService, fileService, hashingService, compressionService, progressService, updaterPathService);
            var applyPatchOperationHandler = new ApplyPatchOperationHandler(manifestProcessor, fileService, retryDownloadService, compressionService, versionService, diffingService, progressService, updaterPathService);
            var updateProcessor = new UpdateProcessor(this, repairOperationHandler, applyPatchOperationHandler);
            RegisterService<IUpdateProcessor, UpdateProcessor>(updateProcessor);
            
            var selfUpdateProcessor = new SelfUpdateProcessor(this);
            RegisterService<ISelfUpdateProcessor, SelfUpdateProcessor>(selfUpdateProcessor);
            
            var localBuildVerifier = new LocalBuildVerifier(this);
            RegisterService<ILocalBuildVerifier, LocalBuildVerifier>(localBuildVerifier);
            
            var processStarter = new CrossPlatformProcessStarter(this);
            RegisterService<IProcessStarter, CrossPlatformProcessStarter>(processStarter);
            
            // Assigned last, so Instance points at this context only after every registration
            // above has run.
            _instance = this;
        }
        
        /// <summary>
        /// Only logging is shut down; registered services are left untouched.
        /// </summary>
        public void Shutdown()
        {
            ShutdownLogger();
        }
        
        /// <summary>
        /// Joins console and file output in one CompoundLogger. The file logger is initialized
        /// before Logger.SetLogger installs the compound, and the level is fixed at Debug.
        /// </summary>
        protected override void InitializeLogger()
        {
            var consoleLogger = new ConsoleLogger(true);
            var fileLogger = new FileLogger(GetService<IFileService>(), GetService<IPathService>(), FileLogger.FileLoggerMode.FileSystem);
            var logger = new CompoundLogger();
            logger.AddLogger(consoleLogger);
            logger.AddLogger(fileLogger);

            fileLogger.Initialize();

            Logger.SetLogger(logger);
            Logger.SetLevel(LoggingLevel.Debug);
        }
    }
}
