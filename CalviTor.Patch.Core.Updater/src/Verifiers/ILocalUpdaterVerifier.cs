/*
 * Declares the check of the updater's own files against a local self-update manifest, using the
 * same VerificationError type as build verification.
 */
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Models.SelfUpdates;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Updater.Verifiers
{
    public interface ILocalUpdaterVerifier : IService
    {
        Task<Result<VerificationError>> VerifyAsync(UpdaterVerifierOptions options, CancellationToken token);
    }

    public struct UpdaterVerifierOptions
    {
        public SelfUpdateManifest LocalManifest;
    }
}
