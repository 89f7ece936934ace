/*
 * Builds and sends one HTTP request per call, with an optional byte range and a time limit, and
 * lets registered hooks adjust each request before it goes out. Initialize must run before
 * SendAsync, because it fetches the hook service. Error statuses come back as responses.
 * Cancellation both aborts the request and surfaces as OperationCanceledException.
 */
using System.Net;
using CalviTor.Patch.Core.Hooks;
using CalviTor.Patch.Core.IO.Http.Hooks;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.IO.Http
{
    public interface IHttpService : IService
    {
        /// <summary>
        /// Sends a request and returns the response, also for an error status. Throws when no
        /// response arrives, and OperationCanceledException when the token is cancelled.
        /// </summary>
        Task<HttpWebResponse> SendAsync(HttpAbsoluteUrl url, string method, Optional<Range> range, TimeSpan timeout, CancellationToken token);
    }

    /// <summary>
    /// A request about to be sent; the hooks may change it.
    /// </summary>
    public class HttpRequest
    {
        public HttpRequest(HttpWebRequest underlyingRequest)
        {
            UnderlyingRequest = underlyingRequest;
        }

        public HttpWebRequest UnderlyingRequest { get; }
    }

    public class HttpService : BaseService<HttpService>, IHttpService
    {
        private IHookService _hookService;

        public HttpService(IRuntimeContext context) : base(context)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            _hookService = GetService<IHookService>();
        }

        public async Task<HttpWebResponse> SendAsync(HttpAbsoluteUrl url, string method, Optional<Range> range, TimeSpan timeout, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

#pragma warning disable SYSLIB0014
            var request = (HttpWebRequest)WebRequest.Create(url.ToString());
#pragma warning restore SYSLIB0014
            request.Method = method;
            // The same timeout caps connecting and also each read or write on the response stream.
            request.Timeout = (int)timeout.TotalMilliseconds;
            request.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
            if (range.HasValue)
            {
                // Range ends are exclusive, while AddRange takes an inclusive last byte, hence the
                // minus one: 0..100 asks for bytes 0 to 99.
                request.AddRange(range.Value.Start.Value, range.Value.End.Value - 1);
            }

            // Hooks run after the method, timeouts and range are set, so they see the final
            // request and may change it.
            _hookService.ExecuteHooks(new CreateHttpRequestHookPayload { Request = new HttpRequest(request) });

            // Cancelling the token aborts the pending request, and the registration is undone when
            // the method returns.
            using var abort = token.Register(request.Abort);
            try
            {
                // WaitAsync also ends the wait when the timeout passes or the token is cancelled.
                return (HttpWebResponse)await request.GetResponseAsync().WaitAsync(timeout, token);
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                // An error status such as 404 arrives as a WebException carrying the response,
                // which is returned instead of thrown.
                return response;
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Any failure after cancellation, such as the exception caused by the abort, is
                // reported as cancellation.
                throw new OperationCanceledException(token);
            }
        }
    }
}
