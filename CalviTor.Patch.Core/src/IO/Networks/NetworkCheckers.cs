/*
 * Decides whether the network is reachable by sending quick HTTP requests to fixed well-known
 * addresses. A compound checker asks its registered checkers one after another and stops at the
 * first yes. Each HTTP checker counts any response as a yes and any failure other than
 * cancellation as a no. Checkers must be registered before the compound's Initialize, because that
 * call initializes them.
 */
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.IO.Networks
{
    public interface INetworkChecker : IService
    {
        Task<bool> IsNetworkAvailableAsync(CancellationToken token);
    }

    /// <summary>
    /// Asks its checkers in order; the network is there when one of them says so.
    /// </summary>
    public class CompoundNetworkChecker : BaseService<CompoundNetworkChecker>, INetworkChecker
    {
        private readonly List<INetworkChecker> _checkers = new List<INetworkChecker>();

        public CompoundNetworkChecker(IRuntimeContext context) : base(context)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            // Only checkers registered by now are initialized here; a checker added later is not
            // initialized by this call.
            foreach (var checker in _checkers)
            {
                checker.Initialize();
            }
        }

        public void RegisterChecker(INetworkChecker checker)
        {
            _checkers.Add(checker);
        }

        public async Task<bool> IsNetworkAvailableAsync(CancellationToken token)
        {
            // Checkers are asked in order, one at a time, so with no network each one can cost its
            // full timeout, five seconds for the HTTP ones. With no checkers the answer is false.
            foreach (var checker in _checkers)
            {
                if (await checker.IsNetworkAvailableAsync(token))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Sends a GET to a well-known address; any HTTP answer, even an error status, means the
    /// network is there.
    /// </summary>
    public abstract class HttpNetworkChecker<T> : BaseService<T>, INetworkChecker
    {
        /// <summary>
        /// Used both as the request's own timeout and as the wait limit inside SendAsync.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        private readonly string _url;
        private IHttpService _httpService;

        protected HttpNetworkChecker(IRuntimeContext context, string url) : base(context)
        {
            _url = url;
        }

        public override void Initialize()
        {
            base.Initialize();
            _httpService = GetService<IHttpService>();
        }

        public async Task<bool> IsNetworkAvailableAsync(CancellationToken token)
        {
            try
            {
                // The response is disposed at once, because only its arrival matters.
                using var response = await _httpService.SendAsync(HttpAbsoluteUrl.From(_url), "GET", Optional<Range>.None(), Timeout, token);
                return true;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Cancellation is left to propagate so the caller can stop; every other failure
                // means no network.
                Loggers.SynchronizedLogger<T>.Warning($"No answer from [{_url}]: {e.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Subclasses only supply the address, and the type argument sets the logger prefix.
    /// </summary>
    public class AwsNetworkChecker : HttpNetworkChecker<AwsNetworkChecker>
    {
        public AwsNetworkChecker(IRuntimeContext context) : base(context, "http://aws.amazon.com/")
        {
        }
    }

    public class GoogleNetworkChecker : HttpNetworkChecker<GoogleNetworkChecker>
    {
        public GoogleNetworkChecker(IRuntimeContext context) : base(context, "http://www.google.com/")
        {
        }
    }
}
