using CalviTor.Patch.Core.Configurations;
using CalviTor.Patch.Core.Configurations.Fetchers;
using CalviTor.Patch.Core.Hooks;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Http.Hooks;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Updater.Configurations;
using CalviTor.Patch.Core.Updater.IO.Paths;
using Launcher.UI.Models;
using Launcher.UI.Services;

namespace CalviTor.Patch.Updater.Common.Steps;

/// <summary>
/// Loads the updater configuration and wires the download base URL, optional S3 signing and log
/// level from it.
/// </summary>
public class ConfigurationLoadingStep : IProcessingStep
{
    private readonly UpdaterRuntimeContext _context;

    public ConfigurationLoadingStep(UpdaterRuntimeContext context)
    {
        _context = context;
    }

    public async Task ExecuteAsync(CancellationToken token)
    {
        IConfigurationService configurationService      = _context.GetService<IConfigurationService>();
        IConfigurationFetcher<UpdaterConfiguration> configurationFetcher = _context.GetService<IConfigurationFetcher<UpdaterConfiguration>>();
        var configuration                              = await configurationFetcher.FetchAsync(token);

        // The fetched configuration is registered before anything else reads it, because the
        // repair step later looks up the remote workspace URL through the configuration service
        // when the index fetch fails.
        configurationService.AddConfiguration(configuration.Value);

        // Set base URL for downloads
        IDownloadService downloadService = _context.GetService<IDownloadService>();
        // Downloads resolve against this workspace URL, so it must be set before any step starts
        // fetching manifests or files.
        downloadService.SetBaseUrl(configuration.Value.RemoteConfiguration?.RemoteWorkspaceUrl);

        // Register S3 request signing (no-op when the S3 settings are absent or incomplete)
        RegisterS3SigningIfEnabled();

        // Set log level
        Logger.SetLevel(configuration.Value.RuntimeConfiguration.DebugMode ? LoggingLevel.Debug : configuration.Value.RuntimeConfiguration.LogLevel);
    }

    /// <summary>
    /// If valid S3 settings can be loaded for the configuration file path, register a
    /// CreateHttpRequestHook that signs the outgoing requests. Otherwise do nothing.
    /// </summary>
    private void RegisterS3SigningIfEnabled()
    {
        // The S3 settings are read from the same file path as the updater configuration, not from
        // the fetched remote configuration.
        var path = _context.GetService<IUpdaterPathService>().GetConfigurationFilePath().ToString();
        var s3 = S3Settings.LoadFrom(path);
        // Missing or incomplete settings leave no hook registered, so requests go out unsigned.
        if (!s3.IsValid)
        {
            return;
        }

        var hooks = _context.GetService<IHookService>();
        // The hook is registered once per execution; running this step twice would register a
        // second signing hook.
        hooks.RegisterHook<CreateHttpRequestHookPayload>(new S3SigningHook(s3.Region, s3.AccessKey, s3.SecretKey));
    }
}
