namespace CalviTor.Patch.Core.IO.Http.Hooks
{
    /// <summary>
    /// Handed to the hooks for each request before it is sent.
    /// </summary>
    public class CreateHttpRequestHookPayload
    {
        public HttpRequest Request { get; init; }
    }
}
