/*
 * Drives each launcher job end to end. A TestWorkspace publishes builds and serves them,
 * StartRunner writes the client configuration and creates the context, and a PatcherRunner runs
 * init, update, repair, rollback, uninstall or launch as the window would. A MessageRecorder
 * collects what the runner sends, and the tests check the last message of each type and the files
 * left in the app folder. Most tests create the recorder only after setup, so it holds just the
 * messages of the step under test.
 */
using System.Text.Json;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Updater.Common;
using Launcher.UI.Core;
using Launcher.UI.Messages;
using Launcher.UI.Models;
using Xunit;

namespace Launcher.Tests;

/// <summary>
/// Each job as the window runs it: through PatcherRunner, against a served workspace.
/// </summary>
public class RunnerTests
{
    /// <summary>
    /// Published as patchnotes.json by the tests that need patch notes: one note of type Fix, whose
    /// text the local-copy test reads back.
    /// </summary>
    private const string PatchNotes = """{"patchNotes":[{"Version":"1.0.0","Items":[{"Type":"Fix","Text":"Fixed it"}]}]}""";

    [Fact]
    public async Task InitWithNothingInstalledReportsTheRemoteVersionAndThePatchNotes()
    {
        using var workspace = new TestWorkspace();
        workspace.AddBuild("1.0.0", ("a.txt", "alpha"));
        File.WriteAllText(Path.Combine(workspace.Source, "patchnotes.json"), PatchNotes);
        workspace.PublishAndServe();
        using var messages = new MessageRecorder();

        await StartRunner(workspace).RunInit();

        Assert.Empty(messages.All<ErrorMessage>());
        // With nothing installed, the runner reports the local version as the text None, not as
        // null.
        Assert.Equal("None", messages.Last<AppInitializedMessage>().localVersion);
        Assert.True(messages.Last<ServerConnectionChangedMessage>().isConnected);
        var check = messages.Last<UpdateCheckFinishedMessage>();
        Assert.Equal(("None", "1.0.0", true), (check.LocalVersion, check.RemoteVersion, check.NeedsUpdate));
        var notes = messages.Last<PatchNodeMessage>();
        Assert.True(notes.onlineAvailable);
        Assert.Equal(PatchNoteItemType.Fix, notes.patchNotes.patchNotes[0].Items[0].Type);
    }

    [Fact]
    public async Task UpdateInstallsTheNewestBuildAndReportsProgress()
    {
        using var workspace = TestWorkspace.WithTwoBuilds(delay: 1.2);
        var runner = StartRunner(workspace);
        await runner.RunInit();
        // Created after RunInit, so the assertions below see only the update's messages and those
        // of the later update check.
        using var messages = new MessageRecorder();

        await runner.RunUpdate();

        Assert.Empty(messages.All<ErrorMessage>());
        Assert.True(messages.Last<UpdateFinishedMessage>().result.IsOk);
        var progress = messages.Last<UpdateProgressMessage>();
        Assert.True(progress.TotalBytes > 0 && progress.Percent >= 0 && progress.Percent <= 100);
        AssertInstalled(workspace, "1.1.0", "a.txt", "sub/c.txt");
        Assert.False(File.Exists(Path.Combine(workspace.AppFolder, "b.txt")));

        // The check after installing reports 1.1.0 as local with no update needed, and names
        // 1.0.0, the build before it, as the previous version.
        await runner.RunUpdateCheck();

        var check = messages.Last<UpdateCheckFinishedMessage>();
        Assert.Equal(("1.1.0", false, "1.0.0"), (check.LocalVersion, check.NeedsUpdate, check.PreviousVersion));
    }

    [Fact]
    public async Task CancelDuringAnUpdateEndsAsCancelled()
    {
        using var workspace = TestWorkspace.WithTwoBuilds(delay: 3);
        var runner = StartRunner(workspace);
        await runner.RunInit();
        using var messages = new MessageRecorder();
        // OnMessage runs inside the runner's send, so CancelUpdate is called on the first progress
        // message while the update is still running.
        messages.OnMessage = message =>
        {
            if (message is UpdateProgressMessage)
            {
                runner.CancelUpdate();
            }
        };

        await runner.RunUpdate();

        Assert.Empty(messages.All<ErrorMessage>());
        Assert.True(messages.Last<UpdateFinishedMessage>().IsCancelled);
    }

    [Fact]
    public async Task RepairRestoresChangedAndDeletedFiles()
    {
        using var workspace = TestWorkspace.WithTwoBuilds();
        var runner = await StartInstalled(workspace);
        // Changes the installed a.txt and deletes sub/c.txt, so the repair has both a corrupted
        // file and a missing file to restore.
        File.WriteAllText(Path.Combine(workspace.AppFolder, "a.txt"), "alpha version one, then TWO");
        File.Delete(Path.Combine(workspace.AppFolder, "sub", "c.txt"));
        using var messages = new MessageRecorder();

        await runner.RunRepair();

        Assert.Empty(messages.All<ErrorMessage>());
        Assert.True(messages.Last<UpdateFinishedMessage>().result.IsOk);
        AssertInstalled(workspace, "1.1.0", "a.txt", "sub/c.txt");
    }

    [Fact]
    public async Task RollbackInstallsThePreviousBuild()
    {
        using var workspace = TestWorkspace.WithTwoBuilds();
        var runner = await StartInstalled(workspace);
        using var messages = new MessageRecorder();

        // Goes from the installed 1.1.0 back to 1.0.0, which brings back b.txt and removes
        // sub/c.txt because 1.0.0 lacks it.
        await runner.RunRollback();

        Assert.True(messages.Last<UpdateFinishedMessage>().result.IsOk);
        AssertInstalled(workspace, "1.0.0", "a.txt", "b.txt");
        Assert.False(File.Exists(Path.Combine(workspace.AppFolder, "sub", "c.txt")));
    }

    [Fact]
    public async Task UninstallRemovesTheAppFolder()
    {
        using var workspace = TestWorkspace.WithTwoBuilds();
        var runner = await StartInstalled(workspace);
        using var messages = new MessageRecorder();

        await runner.RunUninstall();

        Assert.False(Directory.Exists(workspace.AppFolder));
        // After uninstalling, the runner sends a new AppInitializedMessage, and that message must
        // report no local version.
        Assert.False(messages.Last<AppInitializedMessage>().localVersionFound);
    }

    [Fact]
    public async Task InitInstallsANewerLauncher()
    {
        using var workspace = new TestWorkspace();
        workspace.AddBuild("1.0.0", ("a.txt", "alpha"));
        // Version 2.0.0 of the launcher's own files is published next to the build, and the client
        // folder has no updater.json yet, so init must install these files.
        workspace.AddUpdater("2.0.0", ("Launcher.dll", "launcher two"), ("lang/en.txt", "english"));
        workspace.PublishAndServe();
        using var messages = new MessageRecorder();

        await StartRunner(workspace).RunInit();

        Assert.Empty(messages.All<ErrorMessage>());
        Assert.Equal("launcher two", File.ReadAllText(Path.Combine(workspace.ClientFolder, "Launcher.dll")));
        Assert.Equal("english", File.ReadAllText(Path.Combine(workspace.ClientFolder, "lang", "en.txt")));
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(workspace.ClientFolder, "updater.json")));
        Assert.Equal("2.0.0", manifest.RootElement.GetProperty("Version").GetString());
        Assert.Single(messages.All<UpdateStartedMessage>());
    }

    [Fact]
    public async Task PatchNotesComeFromTheLocalCopyWhenTheServerHasNone()
    {
        using var workspace = new TestWorkspace();
        workspace.AddBuild("1.0.0", ("a.txt", "alpha"));
        File.WriteAllText(Path.Combine(workspace.Source, "patchnotes.json"), PatchNotes);
        workspace.PublishAndServe();
        var runner = StartRunner(workspace);
        await runner.RunInit();
        // The first init leaves a local copy of the notes. Deleting the published file then leaves
        // the server with none, so the second init must use that copy and mark the notes as not
        // online.
        File.Delete(Path.Combine(workspace.Published, "patchnotes.json"));
        using var messages = new MessageRecorder();

        await runner.RunInit();

        var notes = messages.Last<PatchNodeMessage>();
        Assert.False(notes.onlineAvailable);
        Assert.Equal("Fixed it", notes.patchNotes.patchNotes[0].Items[0].Text);
    }

    [Fact]
    public async Task LaunchStartsTheConfiguredApplication()
    {
        using var workspace = new TestWorkspace();
        // The script writes started.txt into its working directory, and the test looks for that
        // file in the app folder.
        workspace.AddBuild("1.0.0", ("run.sh", "#!/bin/sh\necho started > started.txt\n"));
        workspace.PublishAndServe();
        workspace.WriteConfiguration("""[{ "Path": "run.sh", "Arguments": "", "IsDefault": true }]""");
        var runner = await StartInstalled(workspace, writeConfiguration: false);
        using var messages = new MessageRecorder();

        await runner.RunApp();

        var started = Path.Combine(workspace.AppFolder, "started.txt");
        // The script runs in its own process, so the test polls for the file up to 50 times, 100
        // ms apart.
        for (var wait = 0; wait < 50 && !File.Exists(started); wait++)
        {
            await Task.Delay(100);
        }

        Assert.Empty(messages.All<ErrorMessage>());
        Assert.True(File.Exists(started));

        // Two applications, neither marked as default. After RunInit reloads this configuration
        // RunApp must launch nothing, so the single LaunchAppMessage is the one from the first
        // run.
        workspace.WriteConfiguration("""[{ "Path": "run.sh" }, { "Path": "other.sh" }]""");
        await runner.RunInit();
        await runner.RunApp();
        Assert.Single(messages.All<LaunchAppMessage>());
    }

    [Fact]
    public async Task S3SignedRequestsWorkAndAWrongKeyIsRefused()
    {
        // serve.py gets the same region, access key and secret as the client's S3 configuration
        // below, so the signed install must succeed.
        using var workspace = TestWorkspace.WithTwoBuilds(s3: "eu-west-1:AKTEST:secret");
        workspace.WriteConfiguration(s3: """{ "Enabled": true, "Region": "eu-west-1", "AccessKey": "AKTEST", "SecretKey": "secret" }""");
        var runner = await StartInstalled(workspace, writeConfiguration: false);
        AssertInstalled(workspace, "1.1.0", "a.txt", "sub/c.txt");
        // UpdaterRuntimeContext.Instance is the context that the last CreateContext constructed,
        // and a signed header request for index.json through it must also succeed.
        var header = await UpdaterRuntimeContext.Instance.GetService<IDownloadService>().DownloadHeaderAsync("index.json", DownloadOptions.Default, CancellationToken.None);
        Assert.True(header.IsOk);

        workspace.WriteConfiguration(s3: """{ "Enabled": true, "Region": "eu-west-1", "AccessKey": "AKTEST", "SecretKey": "wrong" }""");
        // A new context and a new PatcherRunner pick up the wrong secret, and the window must see
        // the refusal as a lost server connection.
        workspace.CreateContext();
        using var messages = new MessageRecorder();
        await new PatcherRunner().RunInit();

        Assert.False(messages.Last<ServerConnectionChangedMessage>().isConnected);
        Assert.Equal("Server unreachable", messages.Last<ErrorMessage>().Title);
    }

    [Fact]
    public async Task FailuresReachTheWindowAsReadableErrors()
    {
        using var workspace = TestWorkspace.WithTwoBuilds();
        var runner = StartRunner(workspace);
        using var messages = new MessageRecorder();

        // With the network checks sent to port 1 on the loopback address, the runner must report
        // No connection and a lost network.
        workspace.UseProxy("http://127.0.0.1:1/");
        await runner.RunInit();
        Assert.Equal(("No connection", false), (messages.Last<ErrorMessage>().Title, messages.Last<NetworkConnectionChangedMessage>().isConnected));
        Assert.DoesNotContain("NO_CONNECTION", messages.Last<ErrorMessage>().Body);

        // Nothing has been installed in this workspace, so both repair and rollback must fail as
        // not installed.
        await runner.RunRepair();
        Assert.Equal("Not installed", messages.Last<ErrorMessage>().Title);
        await runner.RunRollback();
        Assert.Equal("Not installed", messages.Last<ErrorMessage>().Title);

        // A new server on a new port answers the network checks, but config.json still names the
        // stopped server's URL, so the network check passes and the workspace cannot be reached.
        workspace.StopServers();
        workspace.UseProxy(workspace.Serve());
        await runner.RunInit();
        Assert.Equal("Server unreachable", messages.Last<ErrorMessage>().Title);

        // A configuration without its remote section has no workspace to reach.
        messages.Clear();
        // The recorder was cleared above, so only this init's error can match the assertion below.
        File.WriteAllText(Path.Combine(workspace.ClientFolder, "config.json"), """{ "RuntimeConfiguration": { "LogLevel": "Debug" } }""");
        await runner.RunInit();
        Assert.Equal("Server unreachable", messages.Last<ErrorMessage>().Title);
    }

    /// <summary>
    /// Points the launcher in the client folder at the workspace, with the network checks answered
    /// by the workspace's server.
    /// </summary>
    private static PatcherRunner StartRunner(TestWorkspace workspace, bool writeConfiguration = true)
    {
        // Url is the server's address only once PublishAndServe has run, so this must come after
        // publishing.
        workspace.UseProxy(workspace.Url);
        if (writeConfiguration)
        {
            // Written with the current Url as the remote workspace. Tests that need their own
            // applications or S3 section write the file themselves and pass false.
            workspace.WriteConfiguration();
        }

        workspace.CreateContext();
        return new PatcherRunner();
    }

    /// <summary>
    /// Runs init and then update, which leaves the newest published build installed and the runner
    /// ready for the job under test.
    /// </summary>
    private static async Task<PatcherRunner> StartInstalled(TestWorkspace workspace, bool writeConfiguration = true)
    {
        var runner = StartRunner(workspace, writeConfiguration);
        await runner.RunInit();
        await runner.RunUpdate();
        return runner;
    }

    /// <summary>
    /// Compares each listed app file with the same file in the source build of that version, so
    /// paths follow the build's layout, such as sub/c.txt.
    /// </summary>
    private static void AssertInstalled(TestWorkspace workspace, string version, params string[] files)
    {
        foreach (var file in files)
        {
            Assert.Equal(workspace.ReadBuild(version, file), workspace.ReadApp(file));
        }
    }
}
