/*
 * Wraps URL text in three types so that base, relative and absolute URLs are not mixed up, and
 * joins them with exactly one slash. Null text becomes empty, and a default struct, whose field is
 * null, also prints as empty.
 */
namespace CalviTor.Patch.Core.IO.Http
{
    public readonly struct HttpBaseUrl
    {
        private readonly string _url;

        public HttpBaseUrl(string url)
        {
            _url = url ?? string.Empty;
        }

        public static implicit operator HttpBaseUrl(string url) => new HttpBaseUrl(url);

        public override string ToString() => _url ?? string.Empty;
    }

    public readonly struct HttpRelativeUrl
    {
        private readonly string _url;

        public HttpRelativeUrl(string url)
        {
            _url = url ?? string.Empty;
        }

        public HttpRelativeUrl Combine(HttpRelativeUrl other)
        {
            // Example: "builds/" combined with "/1.0.0" gives "builds/1.0.0"; the slash is added
            // even when the other part is empty.
            return new HttpRelativeUrl(ToString().TrimEnd('/') + "/" + other.ToString().TrimStart('/'));
        }

        public static implicit operator HttpRelativeUrl(string url) => new HttpRelativeUrl(url);

        public override string ToString() => _url ?? string.Empty;
    }

    /// <summary>
    /// Has no conversion from string, so a plain string always means a relative URL.
    /// </summary>
    public readonly struct HttpAbsoluteUrl
    {
        private readonly string _url;

        private HttpAbsoluteUrl(string url)
        {
            _url = url;
        }

        /// <summary>
        /// The text is kept exactly as given, with no check.
        /// </summary>
        public static HttpAbsoluteUrl From(string url) => new HttpAbsoluteUrl(url);

        /// <summary>
        /// Joins the two with one "/"; an empty base leaves the relative part alone.
        /// </summary>
        public static HttpAbsoluteUrl From(HttpBaseUrl baseUrl, HttpRelativeUrl relativeUrl)
        {
            var root = baseUrl.ToString().TrimEnd('/');
            var path = relativeUrl.ToString().TrimStart('/');
            // Example: base "root/" and relative "/builds/build.json" give
            // "root/builds/build.json".
            return new HttpAbsoluteUrl(root.Length == 0 ? path : root + "/" + path);
        }

        public override string ToString() => _url ?? string.Empty;
    }
}
