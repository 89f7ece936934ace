/*
 * Performs HTTP downloads. Relative URLs are resolved against a base URL that SetBaseUrl can
 * replace. Every request goes through SendAsync, which sends it with the options' range and a
 * 30-second timeout and turns a status outside 200–299 into HttpError and an exception into
 * ConnectionFailed. A failure after the token was cancelled throws instead. A body download writes
 * into the caller's stream, a header request returns only the content length, and a JSON request
 * deserializes the body; the sizes of successful reads are added to the shared metrics.
 */
using System.Net;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Serialization;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.IO.Downloads
{
    public interface IDownloadService : IService
    {
        void SetBaseUrl(HttpBaseUrl url);
        HttpAbsoluteUrl ToAbsoluteUrl(HttpRelativeUrl url);

        /// <summary>
        /// Writes the resource into the target. A failure is an error payload; cancellation throws.
        /// </summary>
        Task<Result<DownloadResult, DownloadErrorPayload>> DownloadAsync(HttpRelativeUrl url, Stream target, DownloadOptions options, CancellationToken cancellationToken);
        Task<Result<DownloadResult, DownloadErrorPayload>> DownloadAsync(HttpAbsoluteUrl url, Stream target, DownloadOptions options, CancellationToken cancellationToken);
        Task<Result<DownloadedHeader, DownloadErrorPayload>> DownloadHeaderAsync(HttpRelativeUrl url, DownloadOptions options, CancellationToken cancellationToken);
        Task<Result<DownloadedHeader, DownloadErrorPayload>> DownloadHeaderAsync(HttpAbsoluteUrl url, DownloadOptions options, CancellationToken cancellationToken);
        Task<Result<T, DownloadErrorPayload>> DownloadJsonAsync<T>(HttpRelativeUrl url, DownloadOptions options, CancellationToken cancellationToken);
        Task<Result<T, DownloadErrorPayload>> DownloadJsonAsync<T>(HttpAbsoluteUrl url, DownloadOptions options, CancellationToken cancellationToken);

        void ToggleLogging(bool enabled);
    }

    public class DownloadService : BaseService<DownloadService>, IDownloadService
    {
        /// <summary>
        /// Passed to the HTTP service with every request.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A shared counter: each successful body download or JSON read adds its size.
        /// </summary>
        private readonly DownloadMetrics _metrics;
        private HttpBaseUrl _baseUrl;
        private IHttpService _httpService;
        private IJsonSerializationService _serializationService;

        public DownloadService(IRuntimeContext context, HttpBaseUrl baseUrl, DownloadMetrics metrics) : base(context)
        {
            _baseUrl = baseUrl;
            _metrics = metrics;
        }

        public override void Initialize()
        {
            base.Initialize();
            _httpService = GetService<IHttpService>();
            _serializationService = GetService<IJsonSerializationService>();
        }

        public void SetBaseUrl(HttpBaseUrl url)
        {
            _baseUrl = url;
        }

        /// <summary>
        /// Uses the current base URL, so a later SetBaseUrl changes where the same relative URL
        /// points.
        /// </summary>
        public HttpAbsoluteUrl ToAbsoluteUrl(HttpRelativeUrl url)
        {
            return HttpAbsoluteUrl.From(_baseUrl, url);
        }

        public Task<Result<DownloadResult, DownloadErrorPayload>> DownloadAsync(HttpRelativeUrl url, Stream target, DownloadOptions options, CancellationToken cancellationToken)
        {
            return DownloadAsync(ToAbsoluteUrl(url), target, options, cancellationToken);
        }

        public Task<Result<DownloadResult, DownloadErrorPayload>> DownloadAsync(HttpAbsoluteUrl url, Stream target, DownloadOptions options, CancellationToken cancellationToken)
        {
            return SendAsync<DownloadResult>(url, "GET", options, async response =>
            {
                await using var body = response.GetResponseStream();
                // The start position is remembered so that writing into a stream that already
                // holds data counts only the new bytes: going from position 10 to 1034 records
                // 1024.
                var start = target.CanSeek ? target.Position : 0;
                await body.CopyToAsync(target, cancellationToken);
                // A non-seekable target falls back to the response's ContentLength, which
                // HttpWebResponse reports as -1 when the server sent no length.
                var downloaded = target.CanSeek ? target.Position - start : response.ContentLength;
                _metrics.Add(downloaded);
                return new DownloadResult { DownloadedBytes = downloaded };
            }, cancellationToken);
        }

        public Task<Result<DownloadedHeader, DownloadErrorPayload>> DownloadHeaderAsync(HttpRelativeUrl url, DownloadOptions options, CancellationToken cancellationToken)
        {
            return DownloadHeaderAsync(ToAbsoluteUrl(url), options, cancellationToken);
        }

        public Task<Result<DownloadedHeader, DownloadErrorPayload>> DownloadHeaderAsync(HttpAbsoluteUrl url, DownloadOptions options, CancellationToken cancellationToken)
        {
            // A HEAD request: no body is read and nothing is added to the metrics.
            return SendAsync<DownloadedHeader>(url, "HEAD", options,
                response => Task.FromResult<Result<DownloadedHeader, DownloadErrorPayload>>(new DownloadedHeader { ContentLength = response.ContentLength }),
                cancellationToken);
        }

        public Task<Result<T, DownloadErrorPayload>> DownloadJsonAsync<T>(HttpRelativeUrl url, DownloadOptions options, CancellationToken cancellationToken)
        {
            return DownloadJsonAsync<T>(ToAbsoluteUrl(url), options, cancellationToken);
        }

        public Task<Result<T, DownloadErrorPayload>> DownloadJsonAsync<T>(HttpAbsoluteUrl url, DownloadOptions options, CancellationToken cancellationToken)
        {
            return SendAsync<T>(url, "GET", options, async response =>
            {
                using var reader = new StreamReader(response.GetResponseStream());
                var json = await reader.ReadToEndAsync(cancellationToken);
                // Counts the characters of the text, which equals the byte count only for
                // single-byte content.
                _metrics.Add(json.Length);
                var value = _serializationService.Deserialize<T>(json);
                // A body that deserializes to null, such as the JSON literal null, is reported as
                // InvalidContent with the response's status code.
                if (value is null)
                {
                    return Fail<T>(url, DownloadError.InvalidContent, (int)response.StatusCode);
                }

                return value;
            }, cancellationToken);
        }

        private async Task<Result<T, DownloadErrorPayload>> SendAsync<T>(HttpAbsoluteUrl url, string method, DownloadOptions options,
            Func<HttpWebResponse, Task<Result<T, DownloadErrorPayload>>> read, CancellationToken cancellationToken)
        {
            try
            {
                // The response is disposed only after read has finished, so read must consume the
                // body before its task completes.
                using var response = await _httpService.SendAsync(url, method, options.Range, Timeout, cancellationToken);
                var status = (int)response.StatusCode;
                // A 404 or a 304, for example, gives HttpError with that status, and read is never
                // called.
                if (status < 200 || status > 299)
                {
                    return Fail<T>(url, DownloadError.HttpError, status);
                }

                // Exceptions thrown inside read, such as a failing copy or deserialization, are
                // caught below like connection failures.
                return await read(response);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // When the token was cancelled, the exception is replaced by an
                // OperationCanceledException, so cancellation never comes back as a failed result.
                cancellationToken.ThrowIfCancellationRequested();
                if (IsLoggingEnabled)
                {
                    SynchronizedLogger<DownloadService>.Warning($"Request [{method} {url}] failed: {e.Message}");
                }

                // No status code is set for this error.
                return new DownloadErrorPayload { Error = DownloadError.ConnectionFailed };
            }
        }

        private Result<T, DownloadErrorPayload> Fail<T>(HttpAbsoluteUrl url, DownloadError error, int status)
        {
            // Logging is skipped when turned off, but the error payload is returned either way.
            if (IsLoggingEnabled)
            {
                SynchronizedLogger<DownloadService>.Warning($"Download of [{url}] failed: [{error}] - Status Code: [{status}]");
            }

            return new DownloadErrorPayload { Error = error, StatusCode = status };
        }
    }
}
