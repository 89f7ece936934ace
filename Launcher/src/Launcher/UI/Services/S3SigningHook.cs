namespace Launcher.UI.Services;

using CalviTor.Patch.Core.Hooks;
using CalviTor.Patch.Core.IO.Http.Hooks;
using CalviTor.Patch.Core.Loggers;

/// <summary>
/// Signs every HTTP request issued by the patcher with AWS Signature V4 so it can reach a private
/// S3 bucket.
/// </summary>
public sealed class S3SigningHook : IHook<CreateHttpRequestHookPayload>
{
    private readonly string _region;
    private readonly string _accessKey;
    private readonly string _secretKey;

    public S3SigningHook(string region, string accessKey, string secretKey)
    {
        _region = region;
        _accessKey = accessKey;
        _secretKey = secretKey;
    }

    /// <summary>
    /// Runs for every HTTP request the patcher creates, using the default service "s3".
    /// </summary>
    public void Execute(CreateHttpRequestHookPayload payload)
    {
        // Signing errors are logged and swallowed. The exception never reaches the patcher, and
        // the request continues without a complete signature.
        try
        {
            Aws4Signer.Sign(payload.Request.UnderlyingRequest, _region, _accessKey, _secretKey);
        }
        catch (Exception e)
        {
            SynchronizedLogger<S3SigningHook>.Error("Failed to sign the request with AWS Signature V4.", e);
        }
    }
}
