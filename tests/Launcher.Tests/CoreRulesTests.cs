/*
 * Checks the core rules the update steps rely on, each test with its own TestWorkspace where
 * needed: index version lookups, path resolution, deleting buffer files, how results and optionals
 * convert, locked progress, download errors and URL joining, and JSON reading rules.
 */
using CalviTor.Patch.Core;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Models.Indexes;
using CalviTor.Patch.Core.Progresses;
using CalviTor.Patch.Core.Serialization;
using CalviTor.Patch.Core.Updater.Updates;
using CalviTor.Patch.Core.Versioning;
using Xunit;

namespace Launcher.Tests;

/// <summary>
/// The core rules that the jobs rest on.
/// </summary>
public class CoreRulesTests
{
    [Fact]
    public void TheIndexNamesTheLastBuildAndTheOneBeforeALocalVersion()
    {
        using var workspace = new TestWorkspace();
        var versions = workspace.CreateContext().GetService<IVersionService>();
        var index = new IndexManifest { Builds = { new IndexBuild { Version = "1.0.0" }, new IndexBuild { Version = "1.1.0" }, new IndexBuild { Version = "2.0.0" } } };

        Assert.Equal("2.0.0", index.GetLastBuildVersion(versions).ToString());
        // Previous of 2.0.0 is 1.1.0; 1.0.0 sits at index 0 and 3.0.0 is not found (index -1), and
        // neither passes the index > 0 check, so both give None.
        Assert.Equal("1.1.0", index.GetPreviousBuildVersion(versions, versions.Parse("2.0.0")).ToString());
        Assert.False(index.GetPreviousBuildVersion(versions, versions.Parse("1.0.0")).HasValue);
        Assert.False(index.GetPreviousBuildVersion(versions, versions.Parse("3.0.0")).HasValue);
        // An empty build list gives None instead of indexing Builds[^1].
        Assert.False(new IndexManifest().GetLastBuildVersion(versions).HasValue);
    }

    [Fact]
    public void RelativePathsResolveAgainstTheBasePath()
    {
        using var workspace = new TestWorkspace();
        var files = workspace.CreateContext().GetService<IFileService>();

        // The cast makes a relative path, which lands under ClientFolder; an absolute path is
        // written where it points.
        files.WriteContent((RelativePath)"sub/file.txt", "relative");
        files.WriteContent(new AbsolutePath(Path.Combine(workspace.Root, "absolute.txt")), "absolute");

        Assert.Equal("relative", File.ReadAllText(Path.Combine(workspace.ClientFolder, "sub", "file.txt")));
        Assert.Equal("absolute", File.ReadAllText(Path.Combine(workspace.Root, "absolute.txt")));
    }

    [Fact]
    public void DeleteTombstonesDeletesAndCountsOnlyBufferFiles()
    {
        using var workspace = new TestWorkspace();
        var files = workspace.CreateContext().GetService<IFileService>();
        // Only names ending in .buffer count; .buffers and other files stay, even in nested
        // folders.
        foreach (var name in new[] { "a.txt.buffer", "sub/deep/b.buffer", "keep.txt", "sub/keep.buffers" })
        {
            files.WriteContent((RelativePath)name, "x");
        }

        // The read-only flag must not stop the deletion, since the count below still expects 2.
        File.SetAttributes(Path.Combine(workspace.ClientFolder, "a.txt.buffer"), FileAttributes.ReadOnly);

        Assert.Equal(2, files.DeleteTombstones(RelativePath.CurrentFolder));
        Assert.Equal(new[] { "keep.txt", "keep.buffers" }, Directory.GetFiles(workspace.ClientFolder, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order().Reverse());
    }

    [Fact]
    public void ResultsAndOptionalsConvertAsTheStepsReadThem()
    {
        // A default result counts as success, so it converts to true.
        Result<UpdateProcessingResult, UpdateProcessorError> unset = default;
        Result<UpdateProcessingResult, UpdateProcessorError> failed = UpdateProcessorError.Planning;
        Result<string, DownloadErrorPayload> missing = new DownloadErrorPayload { Error = DownloadError.HttpError, StatusCode = 404 };

        Assert.True(unset);
        Assert.False(failed);
        Assert.Equal(UpdateProcessorError.Planning, failed.Error);
        // On an error Ok holds default(T), null for string.
        Assert.Null(missing.Ok);
        Assert.Equal("None", Optional<IVersion>.None().ToString());
        Assert.Equal("text", ((Optional<string>)"text").ToString());
        // A null string converts to None, which converts to false.
        Assert.False((Optional<string>)null);
    }

    [Fact]
    public void ProgressAddsUpFromManyThreads()
    {
        using var workspace = new TestWorkspace();
        var progress = workspace.CreateContext().GetService<IProgressService>();
        progress.Set(0, 1_000_000);

        // A million increments of 1 from parallel threads must total exactly 1,000,000; the lock
        // keeps any from being lost, and doubles hold these integers exactly.
        Parallel.For(0, 1_000_000, _ => progress.IncreaseProgress(1));

        Assert.Equal(1_000_000, progress.Value);
    }

    [Fact]
    public async Task DownloadFailuresAreErrorsAndWorkspaceUrlsJoinWithOneSlash()
    {
        using var workspace = TestWorkspace.WithTwoBuilds();
        var context = workspace.CreateContext();
        context.Initialize();
        var downloads = context.GetService<IDownloadService>();

        downloads.SetBaseUrl(workspace.Url);
        // The expected text is workspace.Url followed by builds/1.0.0, so the path's leading slash
        // is not doubled.
        Assert.Equal(workspace.Url + "builds/1.0.0", downloads.ToAbsoluteUrl("/builds/1.0.0").ToString());
        var index = await downloads.DownloadJsonAsync<IndexManifest>("index.json", DownloadOptions.Default, CancellationToken.None);
        Assert.Equal("1.1.0", index.Ok.Builds[1].Version);

        var missing = await downloads.DownloadJsonAsync<IndexManifest>("missing.json", DownloadOptions.Default, CancellationToken.None);
        // A missing file gives HttpError with its status code rather than throwing.
        Assert.Equal((DownloadError.HttpError, 404), (missing.Error.Error, missing.Error.StatusCode));

        var notJson = await downloads.DownloadJsonAsync<IndexManifest>("builds/1.0.0/artifacts/a.txt.gz", DownloadOptions.Default, CancellationToken.None);
        // Content that doesn't parse as the requested JSON gives InvalidContent.
        Assert.Equal(DownloadError.InvalidContent, notJson.Error.Error);

        downloads.SetBaseUrl((string)null);
        var noAddress = await downloads.DownloadAsync("index.json", new MemoryStream(), DownloadOptions.Default, CancellationToken.None);
        // With no base URL the request can't be made, reported as ConnectionFailed.
        Assert.Equal(DownloadError.ConnectionFailed, noAddress.Error.Error);
    }

    [Fact]
    public void JsonReadsNamesInAnyCaseAndEnumsAsTextOrNumbers()
    {
        using var workspace = new TestWorkspace();
        var context = workspace.CreateContext();
        var json = context.GetService<IJsonSerializationService>();

        // PATCHNOTES and items match properties in any case; type is given once as a name and once
        // as the number 2.
        var notes = json.Deserialize<Launcher.UI.Models.PatchNotes>("""{"PATCHNOTES":[{"items":[{"type":"Warning"},{"type":2}]}]}""");

        Assert.All(notes.patchNotes[0].Items, item => Assert.Equal(Launcher.UI.Models.PatchNoteItemType.Warning, item.Type));
        // The space after the colon appears only in indented output, so the context's JSON service
        // writes indented.
        Assert.Contains("\"Type\": \"Warning\"", json.Serialize(notes));
        // Invalid JSON gives default, which is null for a class.
        Assert.Null(json.Deserialize<IndexManifest>("not json"));
    }
}
