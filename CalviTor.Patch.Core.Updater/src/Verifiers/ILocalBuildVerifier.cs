/*
 * Declares the check of a local build against its build manifest inside an application subfolder,
 * with VerificationError as the error type of its result.
 */
using System.Threading;
using System.Threading.Tasks;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Core.Updater.Verifiers
{
    public interface ILocalBuildVerifier : IService
    {
        Task<Result<VerificationError>> VerifyAsync(BuildVerifierOptions options, CancellationToken token);
    }

    public struct BuildVerifierOptions
    {
        public BuildManifest  LocalManifest;
        public RelativePath   ApplicationSubfolderName;
    }
}
