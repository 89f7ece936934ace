/*
 * Exercises the update services directly on a context created for the test workspace, with the
 * Plus features joined and the download base URL set to the served workspace. The plan test checks
 * which operations the policy picks from a hand-built index. The other tests fetch the real index,
 * calculate a plan and run it with the update processor, or run the self-update and the verifiers.
 * Options builds the settings for both the plan checks and Update, so both follow one set of
 * rules.
 */
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Updater.Manifests;
using CalviTor.Patch.Core.Updater.Plus;
using CalviTor.Patch.Core.Updater.SelfUpdates;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Updater.Updates.Operations;
using CalviTor.Patch.Core.Updater.Verifiers;
using CalviTor.Patch.Core.Versioning;
using CalviTor.Patch.Updater.Common;
using Xunit;

namespace Launcher.Tests;

/// <summary>
/// The update rules, through the context with the Plus features as the runner joins them.
/// </summary>
public class UpdaterTests
{
    [Fact]
    public void ThePlanPatchesWhereAllowedAndRepairsOtherwise()
    {
        using var workspace = new TestWorkspace();
        var context = Start(workspace);
        var policy = context.GetService<IUpdatePolicy>();
        // Three builds of size 100 and two forward patches of size 40 and 70, so the chain from
        // 1.0.0 to 1.2.0 costs 110, more than one repair.
        var index = new IndexManifest
        {
            Builds = { new IndexBuild { Version = "1.0.0", Size = 100 }, new IndexBuild { Version = "1.1.0", Size = 100 }, new IndexBuild { Version = "1.2.0", Size = 100 } },
            Patches = { new IndexPatch { From = "1.0.0", To = "1.1.0", Size = 40 }, new IndexPatch { From = "1.1.0", To = "1.2.0", Size = 70 } }
        };
        // Turns the plan into text, one word pair per operation, or into the error's name; any
        // other operation type shows as ? and fails the comparison.
        string Plan(string local, string target, uint maximumPatches = 5, bool skipPatches = false, bool skipBigger = false)
        {
            var options = Options(context, local, target, maximumPatches, skipBigger);
            options.SkipPatches = skipPatches;
            var plan = policy.CalculatePlan(index, options);
            return plan.IsError ? plan.Error.ToString() : string.Join(" ", plan.Ok.Operations.Select(operation => operation switch
            {
                RepairToVersionOperation repair => "repair " + repair.To,
                ApplyPatchOperation patch => $"patch {patch.From}>{patch.To}",
                _ => "?"
            }));
        }

        // The index has no build 9.0.0, so no plan can be made.
        Assert.Equal("TargetBuildDoesNotExist", Plan("1.0.0", "9.0.0"));
        // With no local version there is nothing to patch from, so the build is installed whole.
        Assert.Equal("repair 1.2.0", Plan(null, "1.2.0"));
        Assert.Equal("repair 1.2.0", Plan("1.0.0", "1.2.0", skipPatches: true));
        Assert.Equal("patch 1.0.0>1.1.0 patch 1.1.0>1.2.0", Plan("1.0.0", "1.2.0"));
        // A limit of 1 allows the single patch from 1.1.0, but the two-patch chain from 1.0.0 goes
        // over it and falls back to a repair.
        Assert.Equal("patch 1.1.0>1.2.0", Plan("1.1.0", "1.2.0", maximumPatches: 1));
        Assert.Equal("repair 1.2.0", Plan("1.0.0", "1.2.0", maximumPatches: 1));
        // A limit of 0 means no limit on the chain.
        Assert.Equal("patch 1.0.0>1.1.0 patch 1.1.0>1.2.0", Plan("1.0.0", "1.2.0", maximumPatches: 0));
        // skipBigger compares the patches' total with the build size: 40 plus 70 is 110 against
        // 100, so a repair, while the single patch of 40 stays a patch.
        Assert.Equal("repair 1.2.0", Plan("1.0.0", "1.2.0", skipBigger: true));
        Assert.Equal("patch 1.0.0>1.1.0", Plan("1.0.0", "1.1.0", skipBigger: true));
        // The index has only forward patches, so going down to 1.0.0 is a repair.
        Assert.Equal("repair 1.0.0", Plan("1.2.0", "1.0.0"));
        // Already at the target, so the plan has no operations.
        Assert.Equal("", Plan("1.2.0", "1.2.0", maximumPatches: 0));
    }

    [Fact]
    public async Task ARepairFromNothingInstallsTheBuild()
    {
        using var workspace = TestWorkspace.WithTwoBuilds();
        var context = Start(workspace);

        var result = await Update(context, null, "1.1.0");

        Assert.True(result.IsOk);
        Assert.Equal(workspace.ReadBuild("1.1.0", "sub/c.txt"), workspace.ReadApp("sub/c.txt"));
        Assert.Equal(workspace.ReadBuild("1.1.0", "a.txt"), workspace.ReadApp("a.txt"));
        // After the update, build.json in the app folder records the installed version.
        Assert.Equal("1.1.0", context.GetService<IManifestProcessor>().GetLocalBuildManifest(new(Path.Combine(workspace.AppFolder, "build.json"))).Value.BuildVersion);
    }

    [Fact]
    public async Task APatchTurnsTheOldFilesIntoTheNewOnes()
    {
        using var workspace = TestWorkspace.WithTwoBuilds();
        var context = Start(workspace);
        // A patch whose added or updated file cannot be downloaded fails, keeps the old file and
        // records no build.
        foreach (var artifact in new[] { "builds/1.1.0/artifacts/sub__c.txt.gz", "patches/1.0.0_1.1.0/artifacts/a.txt.gz" })
        {
            // Each pass starts from a fresh 1.0.0 install, then hides one artifact the update
            // needs: sub/c.txt's file in the 1.1.0 build, or the patch of a.txt.
            await Update(context, null, "1.0.0");
            var path = Path.Combine(workspace.Published, artifact);
            File.Move(path, path + ".away");
            Assert.True((await Update(context, "1.0.0", "1.1.0")).IsError);
            File.Move(path + ".away", path);
            // A failed update leaves no build.json, so no version is recorded for files that do
            // not match one.
            Assert.False(File.Exists(Path.Combine(workspace.AppFolder, "build.json")));
        }

        // The old file was never replaced, and no temporary .buffer file survived either failure.
        Assert.Equal(workspace.ReadBuild("1.0.0", "a.txt"), workspace.ReadApp("a.txt"));
        Assert.Empty(Directory.GetFiles(workspace.AppFolder, "*.buffer", SearchOption.AllDirectories));
        // Only the patch can bring a.txt now.
        File.Delete(Path.Combine(workspace.Published, "builds", "1.1.0", "artifacts", "a.txt.gz"));

        // A success here means a.txt was rebuilt by applying the patch to the 1.0.0 file, while
        // sub/c.txt came from the build and b.txt was deleted.
        var result = await Update(context, "1.0.0", "1.1.0");

        Assert.True(result.IsOk);
        Assert.Equal(workspace.ReadBuild("1.1.0", "a.txt"), workspace.ReadApp("a.txt"));
        Assert.Equal(workspace.ReadBuild("1.1.0", "sub/c.txt"), workspace.ReadApp("sub/c.txt"));
        Assert.False(File.Exists(Path.Combine(workspace.AppFolder, "b.txt")));
        Assert.Empty(Directory.GetFiles(workspace.AppFolder, "*.buffer", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ACancelledUpdateThrowsInsteadOfFailing()
    {
        using var workspace = TestWorkspace.WithTwoBuilds();
        var context = Start(workspace);

        // A token cancelled before the call makes the update throw; ThrowsAnyAsync also accepts
        // derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Update(context, null, "1.1.0", token: new CancellationToken(true)));
    }

    [Fact]
    public async Task TheVerifierReportsAMissingAndAChangedFile()
    {
        using var workspace = TestWorkspace.WithTwoBuilds();
        var context = Start(workspace);
        await Update(context, null, "1.1.0");
        File.WriteAllText(Path.Combine(workspace.AppFolder, "a.txt"), "alpha version one, then TWO");
        File.Delete(Path.Combine(workspace.AppFolder, "sub", "c.txt"));
        var manifest = context.GetService<IManifestProcessor>().GetLocalBuildManifest(new(Path.Combine(workspace.AppFolder, "build.json")));

        var result = await context.GetService<ILocalBuildVerifier>().VerifyAsync(new BuildVerifierOptions { LocalManifest = manifest, ApplicationSubfolderName = "app" }, CancellationToken.None);

        // Sorted by path so the check does not depend on the order of the verifier's entries: the
        // changed file is Corrupted and the deleted one Missing.
        var entries = result.Error.Entries.OrderBy(entry => entry.Path).Select(entry => (entry.Path, entry.State));
        Assert.Equal(new[] { ("a.txt", VerificationEntryState.Corrupted), ("sub/c.txt", VerificationEntryState.Missing) }, entries);
    }

    [Fact]
    public async Task TheSelfUpdateInstallsTheLaunchersFiles()
    {
        using var workspace = new TestWorkspace();
        workspace.AddBuild("1.0.0", ("a.txt", "alpha"));
        workspace.AddUpdater("1.0.0", ("Launcher.dll", "launcher one"));
        workspace.AddUpdater("2.0.0", ("Launcher.dll", "launcher two"), ("lang/en.txt", "english"));
        workspace.PublishAndServe();
        var context = Start(workspace);
        var manifests = context.GetService<IManifestProcessor>();
        // The fetched target manifest is the 2.0.0 one, as the stored version below confirms.
        var target = (await manifests.FetchSelfUpdateManifestAsync()).Ok;
        var options = new SelfUpdateProcessorOptions { TargetManifest = target, ReuseAlreadyExistingFiles = true };
        var english = Path.Combine(workspace.Published, "updater", "artifacts", "lang__en.txt.gz");
        // With one artifact hidden, the self-update fails and writes no updater.json for the
        // partial install.
        File.Move(english, english + ".away");
        Assert.True((await context.GetService<ISelfUpdateProcessor>().UpdateAsync(options)).IsError);
        Assert.False(manifests.GetLocalSelfUpdateManifest("updater.json").HasValue);
        File.Move(english + ".away", english);

        var result = await context.GetService<ISelfUpdateProcessor>().UpdateAsync(options);

        Assert.True(result.IsOk);
        Assert.Equal("launcher two", File.ReadAllText(Path.Combine(workspace.ClientFolder, "Launcher.dll")));
        var stored = manifests.GetLocalSelfUpdateManifest("updater.json").Value;
        Assert.Equal("2.0.0", stored.Version);
        // Deleting one installed launcher file makes the verifier report exactly that file as
        // missing.
        File.Delete(Path.Combine(workspace.ClientFolder, "lang", "en.txt"));
        var verification = await context.GetService<ILocalUpdaterVerifier>().VerifyAsync(new UpdaterVerifierOptions { LocalManifest = stored }, CancellationToken.None);
        Assert.Equal(("lang/en.txt", VerificationEntryState.Missing), (verification.Error.Entries.Single().Path, verification.Error.Entries.Single().State));
    }

    private static UpdaterRuntimeContext Start(TestWorkspace workspace)
    {
        var context = workspace.CreateContext();
        // The Plus features are joined before Initialize. The base URL is set directly because
        // these tests write no client configuration.
        context.UseUpdaterPlusFeatures();
        context.Initialize();
        context.GetService<IDownloadService>().SetBaseUrl(workspace.Url);
        return context;
    }

    private static UpdateProcessorOptions Options(UpdaterRuntimeContext context, string local, string target, uint maximumPatches = 0, bool skipBigger = false)
    {
        var versions = context.GetService<IVersionService>();
        return new UpdateProcessorOptions
        {
            LocalVersion = local is null ? default : CalviTor.Patch.Core.Optional<IVersion>.Some(versions.Parse(local)),
            TargetVersion = versions.Parse(target),
            ApplicationSubfolderName = "app",
            ReuseAlreadyExistingFiles = true,
            DeleteFilesNotContainedInTargetVersion = true,
            MaximumAmountOfPatchesBeforeSkipping = maximumPatches,
            SkipPatchesIfTheirSizeIsBiggerThanRepair = skipBigger
        };
    }

    private static async Task<CalviTor.Patch.Core.Result<UpdateProcessingResult, UpdateProcessorError>> Update(UpdaterRuntimeContext context, string local, string target, CancellationToken token = default)
    {
        // The options RunUpdateStep passes: no limit on the chain, a repair where it is smaller.
        var options = Options(context, local, target, 0, skipBigger: true);
        // The index is fetched from the server on each call, so the plan follows the workspace as
        // it is currently published.
        var index = (await context.GetService<IManifestProcessor>().FetchIndexAsync(CancellationToken.None)).Ok;
        return await context.GetService<IUpdateProcessor>().UpdateAsync(options, context.GetService<IUpdatePolicy>().CalculatePlan(index, options).Ok, token);
    }
}
