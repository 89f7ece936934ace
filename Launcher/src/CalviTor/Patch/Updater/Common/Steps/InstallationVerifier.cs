/*
 * Post-install check that fetches the build manifest for the target version and counts every
 * manifest file that is missing on disk or whose length differs from the manifest size. It then
 * counts every file under the app folder that has the download buffer extension. Any count above
 * zero yields false, and each problem is logged separately. A failed manifest fetch counts as a
 * pass. The repair step calls it after the update processor succeeds.
 */
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Versioning;

namespace CalviTor.Patch.Updater.Common.Steps;

/// <summary>
/// Checks that the files currently on disk match the target Build Manifest (every manifest file exists
/// with the exact size) and that no leftover download buffer files remain. Logs every problem found.
/// </summary>
internal sealed class InstallationVerifier
{
    /// <summary>
    /// The private constructor blocks instantiation, so callers use only the static VerifyAsync.
    /// </summary>
    private InstallationVerifier()
    {
    }

    public static async Task<bool> VerifyAsync(
        IManifestProcessor manifestProcessor,
        AbsolutePath appFolder,
        IVersion targetVersion,
        CancellationToken token)
    {
        var manifestResult = await manifestProcessor.FetchBuildManifestAsync(targetVersion, token);
        if (manifestResult.IsError)
        {
            SynchronizedLogger<InstallationVerifier>.Warning("Post-install verification skipped: target build manifest could not be fetched.");
            // A manifest that cannot be fetched does not fail verification; only a warning is
            // logged.
            return true;
        }

        var appFolderAbsolute = appFolder.ToString();
        var problems = 0;

        foreach (var fileManifest in manifestResult.Ok.Files)
        {
            // Both separator styles are normalised, so a manifest path of "bin/x.dll" or
            // "bin\x.dll" resolves under the app folder with the platform separator.
            var diskPath = System.IO.Path.Combine(
                appFolderAbsolute,
                fileManifest.Path.Replace('/', System.IO.Path.DirectorySeparatorChar).Replace('\\', System.IO.Path.DirectorySeparatorChar));

            if (!System.IO.File.Exists(diskPath))
            {
                SynchronizedLogger<InstallationVerifier>.Error($"Verification: missing file [{fileManifest.Path}]");
                problems++;
                // A missing file is counted once, and its size check is skipped.
                continue;
            }

            var info = new System.IO.FileInfo(diskPath);
            // Only the byte length is compared, so a file with the expected size but different
            // contents still passes.
            if (info.Length != fileManifest.Size)
            {
                SynchronizedLogger<InstallationVerifier>.Error(
                    $"Verification: size mismatch for [{fileManifest.Path}]");
                problems++;
            }
        }

        // The guard avoids the exception GetFiles throws for a missing directory; in that case
        // every manifest entry has already been counted as missing.
        if (System.IO.Directory.Exists(appFolderAbsolute))
        {
            // The search is recursive, so buffer files in any subfolder are found.
            var leftoverTombstones = System.IO.Directory.GetFiles(
                appFolderAbsolute,
                $"*.{PathConstants.BufferFileExtension}",
                System.IO.SearchOption.AllDirectories);

            foreach (var leftover in leftoverTombstones)
            {
                SynchronizedLogger<InstallationVerifier>.Error($"Verification: leftover download buffer [{leftover}]");
                problems++;
            }
        }

        // For example, two missing files plus one leftover buffer gives problems = 3 and a false
        // result.
        if (problems > 0)
        {
            SynchronizedLogger<InstallationVerifier>.Error($"Post-install verification failed with [{problems}] problem(s).");
            return false;
        }

        SynchronizedLogger<InstallationVerifier>.Info("Post-install verification passed.");
        return true;
    }
}
