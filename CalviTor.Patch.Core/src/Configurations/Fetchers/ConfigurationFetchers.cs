/*
 * Loads a configuration object from a local JSON file or from a URL, and both fetchers give none
 * rather than fail when their source is unavailable. Each fetcher gets its source through its
 * constructor and its file, serialization or download service in Initialize, which has to run
 * before FetchAsync.
 */
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Serialization;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Configurations.Fetchers
{
    public interface IConfigurationFetcher<T> : IService
    {
        Task<Optional<T>> FetchAsync(CancellationToken token);
    }

    /// <summary>
    /// Reads the configuration from a JSON file; none when it is absent or unreadable.
    /// </summary>
    public class LocalConfigurationFetcher<T> : BaseService<LocalConfigurationFetcher<T>>, IConfigurationFetcher<T>
    {
        private readonly AbsolutePath _path;
        private IFileService _fileService;
        private IJsonSerializationService _serializationService;

        public LocalConfigurationFetcher(IRuntimeContext context, AbsolutePath path) : base(context)
        {
            _path = path;
        }

        public override void Initialize()
        {
            base.Initialize();
            _fileService = GetService<IFileService>();
            _serializationService = GetService<IJsonSerializationService>();
        }

        public Task<Optional<T>> FetchAsync(CancellationToken token)
        {
            // A missing file is neither an error nor logged.
            if (!_fileService.Exists(_path))
            {
                return Task.FromResult(Optional<T>.None());
            }

            try
            {
                // Reads and deserializes synchronously, then wraps the value in a completed task.
                return Task.FromResult((Optional<T>)_serializationService.Deserialize<T>(_fileService.ReadContentAsString(_path)));
            }
            catch (IOException e)
            {
                // Only IOException becomes none here; an exception of any other type, such as one
                // thrown by deserialization, reaches the caller.
                Logger.Warning($"The configuration [{_path}] cannot be read: {e.Message}");
                return Task.FromResult(Optional<T>.None());
            }
        }
    }

    /// <summary>
    /// Downloads the configuration; none when the download fails.
    /// </summary>
    public class RemoteConfigurationFetcher<T> : BaseService<RemoteConfigurationFetcher<T>>, IConfigurationFetcher<T>
    {
        private readonly HttpAbsoluteUrl _url;
        private IDownloadService _downloadService;

        public RemoteConfigurationFetcher(IRuntimeContext context, HttpAbsoluteUrl url) : base(context)
        {
            _url = url;
        }

        public override void Initialize()
        {
            base.Initialize();
            _downloadService = GetService<IDownloadService>();
        }

        public async Task<Optional<T>> FetchAsync(CancellationToken token)
        {
            // Goes through the download service, so a cancelled token throws rather than producing
            // none.
            var result = await _downloadService.DownloadJsonAsync<T>(_url, DownloadOptions.Default, token);
            if (result.IsError)
            {
                // Every download error ends here as a logged warning and none, whether it is a
                // status outside 200–299, a connection failure or content that deserializes to
                // null.
                Logger.Warning($"The configuration cannot be downloaded from [{_url}]: [{result.Error}]");
                return Optional<T>.None();
            }

            // The downloaded value is converted to a present optional.
            return result.Ok;
        }
    }
}
