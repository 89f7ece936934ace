/*
 * Lists the errors a repair operation can report: besides None, which is the zero and default
 * value, the only one is a failure to fetch the build manifest.
 */
using CalviTor.Patch.Core.Models;
using CalviTor.Patch.Core.Models.Builds;
using CalviTor.Patch.Core.IO;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Services;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.SelfUpdates;
using CalviTor.Patch.Core.Updater.Updates.Operations;
using CalviTor.Patch.Core.Updater.Verifiers;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Core.Updater.Updates.Handlers
{
    public enum RepairOperationError
    {
        None = 0,
        CannotFetchBuildManifest
    }
}
