/*
 * Wraps another download service to repeat failed requests up to a fixed number of attempts,
 * returning the first success or the last failure. Stream downloads clear a seekable target before
 * each attempt so a partial body from a failed try is not kept. Header and JSON downloads retry
 * the same way with no stream handling. URL and initialization calls pass straight through to the
 * wrapped service, and relative URLs are made absolute through it before the retry loop.
 */
namespace Launcher.UI.Services;

using CalviTor.Patch.Core;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using System.IO;

/// <summary>
/// Download decorator that fully resets the target stream before every attempt (inner download + retries).
/// </summary>
public sealed class ResettingRetriableDownloadService : BaseService<ResettingRetriableDownloadService>, IDownloadService
{
    /// <summary>
    /// The wrapped service; its logging is switched off at construction.
    /// </summary>
    private readonly IDownloadService _inner;

    /// <summary>
    /// Total attempts, not extra retries: a value of 3 means at most three calls to the wrapped
    /// service.
    /// </summary>
    private readonly uint _retriesAmount;

    public ResettingRetriableDownloadService(IRuntimeContext context, IDownloadService inner, uint retriesAmount) : base(context)
    {
        _inner = inner;
        _inner.ToggleLogging(false);

        // Zero is treated as one; either way each call makes at least one attempt.
        _retriesAmount = retriesAmount == 0 ? 1 : retriesAmount;
    }

    public override void Initialize()
    {
        base.Initialize();
        // The wrapped service is initialized along with this one, so callers need only initialize
        // the wrapper.
        _inner.Initialize();
    }

    public void SetBaseUrl(HttpBaseUrl url)
    {
        _inner.SetBaseUrl(url);
    }

    public HttpAbsoluteUrl ToAbsoluteUrl(HttpRelativeUrl url)
    {
        return _inner.ToAbsoluteUrl(url);
    }

    public Task<Result<DownloadResult, DownloadErrorPayload>> DownloadAsync(HttpRelativeUrl url, Stream target, DownloadOptions options, CancellationToken cancellationToken)
    {
        return DownloadAsync(ToAbsoluteUrl(url), target, options, cancellationToken);
    }

    public async Task<Result<DownloadResult, DownloadErrorPayload>> DownloadAsync(HttpAbsoluteUrl url, Stream target, DownloadOptions options, CancellationToken cancellationToken)
    {
        uint retries = 0;

        Result<DownloadResult, DownloadErrorPayload> result;
        do
        {
            // Reset runs before every attempt, including the first, so whatever the stream held on
            // entry is discarded.
            ResetTarget(target);

            result = await _inner.DownloadAsync(url, target, options, cancellationToken);
            if (result.IsOk)
            {
                // The first success ends the loop at once.
                return result;
            }

            retries++;
        } while (retries < _retriesAmount);

        // Reached only after every attempt failed; the logged number is the attempt count.
        SynchronizedLogger<ResettingRetriableDownloadService>.Error($"The download request [URL: {url.ToString()}] failed after [{_retriesAmount}] retries.");

        // Only the last failure is returned; earlier errors are dropped.
        return result;
    }

    public async Task<Result<DownloadedHeader, DownloadErrorPayload>> DownloadHeaderAsync(HttpRelativeUrl url, DownloadOptions options, CancellationToken cancellationToken)
    {
        return await DownloadHeaderAsync(ToAbsoluteUrl(url), options, cancellationToken);
    }

    public async Task<Result<DownloadedHeader, DownloadErrorPayload>> DownloadHeaderAsync(HttpAbsoluteUrl url, DownloadOptions options, CancellationToken cancellationToken)
    {
        uint retries = 0;

        Result<DownloadedHeader, DownloadErrorPayload> result;
        do
        {
            // No stream is involved, so attempts simply repeat, and a final failure is not logged
            // here.
            result = await _inner.DownloadHeaderAsync(url, options, cancellationToken);
            if (result.IsOk)
            {
                return result;
            }

            retries++;
        } while (retries < _retriesAmount);

        return result;
    }

    public async Task<Result<T, DownloadErrorPayload>> DownloadJsonAsync<T>(HttpRelativeUrl url, DownloadOptions options, CancellationToken cancellationToken)
    {
        return await DownloadJsonAsync<T>(ToAbsoluteUrl(url), options, cancellationToken);
    }

    public async Task<Result<T, DownloadErrorPayload>> DownloadJsonAsync<T>(HttpAbsoluteUrl url, DownloadOptions options, CancellationToken cancellationToken)
    {
        uint retries = 0;

        Result<T, DownloadErrorPayload> result;
        do
        {
            result = await _inner.DownloadJsonAsync<T>(url, options, cancellationToken);
            if (result.IsOk)
            {
                return result;
            }

            retries++;
        } while (retries < _retriesAmount);

        return result;
    }

    /// <summary>
    /// Brings the stream back to an empty, "from scratch" state so the next attempt can never merge with
    /// leftovers.
    /// </summary>
    private static void ResetTarget(Stream target)
    {
        // A non-seekable stream cannot be rewound and is left untouched between attempts.
        if (!target.CanSeek)
        {
            return;
        }

        target.Seek(0, SeekOrigin.Begin);
        // Truncating after the seek drops old bytes that a shorter new body would not overwrite,
        // for example 40 stale bytes left when a 60-byte retry follows a 100-byte attempt.
        target.SetLength(0);
    }
}
