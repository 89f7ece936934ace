namespace CalviTor.Patch.Core.IO.Downloads
{
    public struct DownloadOptions
    {
        public static readonly DownloadOptions Default = new DownloadOptions { Range = Optional<Range>.None() };

        /// <summary>
        /// A part of the resource to request, or none for the whole of it.
        /// </summary>
        public Optional<Range> Range;
    }

    public struct DownloadResult
    {
        public long DownloadedBytes;
    }

    public struct DownloadedHeader
    {
        public long ContentLength;
    }

    public enum DownloadError
    {
        None = 0,
        /// <summary>No answer: the address is invalid, refused or timed out.</summary>
        ConnectionFailed,
        /// <summary>The server answered with an error status.</summary>
        HttpError,
        /// <summary>The content could not be read as the expected type.</summary>
        InvalidContent
    }

    public struct DownloadErrorPayload
    {
        public DownloadError Error;
        public int StatusCode;

        public override string ToString() => $"{Error} ({StatusCode})";
    }

    /// <summary>
    /// Counts the bytes downloaded through the services that share it.
    /// </summary>
    public class DownloadMetrics
    {
        private long _downloadedBytes;

        public long DownloadedBytes => Interlocked.Read(ref _downloadedBytes);

        public void Add(long bytes)
        {
            Interlocked.Add(ref _downloadedBytes, bytes);
        }
    }
}
