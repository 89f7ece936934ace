/*
 * Builds the setting the launcher tests run in. A temporary root holds the build source, the
 * workspace that make_workspace.py publishes from it, and the client folder the launcher works in,
 * while serve.py processes serve the published workspace on a free port. Tests add builds and
 * updater files, publish and serve, then write the client configuration with the served URL and
 * create the context. MessageRecorder keeps the runner's messages under a lock and passes each one
 * to an optional callback. The default proxy and the context are shared across the process, and
 * the assembly runs its tests one at a time.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using System.Net;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Updater.Common;
using CommunityToolkit.Mvvm.Messaging;
using Launcher.UI.Core;
using Launcher.UI.Messages;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>
/// A temporary folder with the source of a workspace, the workspace that make_workspace.py publishes
/// from it, the server that serve.py runs on it, and the client folder the launcher works in.
/// </summary>
public sealed class TestWorkspace : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test binaries to the folder that holds Launcher.sln, where
    /// the stubs folder is looked up.
    /// </summary>
    private static readonly string RepositoryRoot = FindRepositoryRoot();
    private readonly List<Process> _servers = new();
    /// <summary>
    /// Captured at construction and restored on Dispose, because UseProxy replaces the process-wide
    /// default.
    /// </summary>
    private readonly IWebProxy _originalProxy = WebRequest.DefaultWebProxy;

    public TestWorkspace()
    {
        Root = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
        Directory.CreateDirectory(ClientFolder);
    }

    public string Root { get; }
    public string Source => Path.Combine(Root, "source");
    public string Published => Path.Combine(Root, "workspace");
    public string ClientFolder => Path.Combine(Root, "client");
    public string AppFolder => Path.Combine(ClientFolder, PathConstants.AppFolderName);
    /// <summary>
    /// The address used before anything is served; PublishAndServe replaces it with the server's
    /// URL.
    /// </summary>
    public string Url { get; private set; } = "http://127.0.0.1:1/";

    /// <summary>
    /// A workspace of the usual two builds: 1.1.0 changes the end of a.txt, adds sub/c.txt and drops
    /// b.txt. a.txt starts with random text, so its patch is far smaller than the build.
    /// </summary>
    public static TestWorkspace WithTwoBuilds(double delay = 0, string s3 = null)
    {
        var workspace = new TestWorkspace();
        // 4000 random bytes become 8000 hex characters shared by both versions of a.txt, so only
        // the short tail differs between the builds.
        var start = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4000));
        workspace.AddBuild("1.0.0", ("a.txt", start + "alpha version one"), ("b.txt", "bravo"));
        workspace.AddBuild("1.1.0", ("a.txt", start + "alpha version one, then two"), ("sub/c.txt", "charlie"));
        workspace.PublishAndServe(delay, s3);
        return workspace;
    }

    public void AddBuild(string version, params (string Path, string Content)[] files) => WriteFiles(Path.Combine(Source, "builds", version), files);

    public void AddUpdater(string version, params (string Path, string Content)[] files) => WriteFiles(Path.Combine(Source, "updater", version), files);

    public void PublishAndServe(double delay = 0, string s3 = null)
    {
        // Waits for publishing to finish before a server is started on its output.
        Run("make_workspace.py", $"\"{Source}\" \"{Published}\"").WaitForExit();
        Url = Serve(delay, s3);
    }

    public string Serve(double delay = 0, string s3 = null)
    {
        // Port 0 lets serve.py pick a free port. The delay is formatted with the invariant
        // culture, so it reads 1.2 and not 1,2 in any locale, and the S3 argument is added only
        // when one is given.
        var arguments = $"\"{Published}\" --port 0 --delay {delay.ToString(System.Globalization.CultureInfo.InvariantCulture)}" + (s3 is null ? "" : " --s3 " + s3);
        var server = Run("serve.py", arguments);
        _servers.Add(server);
        // The first line serve.py prints is taken as the served URL; a null line means the process
        // ended without printing one.
        return server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("serve.py did not start");
    }

    public void StopServers()
    {
        foreach (var server in _servers)
        {
            server.Kill();
            server.WaitForExit();
        }

        // Cleared so that a later StopServers or Dispose does not touch servers that are already
        // stopped.
        _servers.Clear();
    }

    /// <summary>
    /// Sends the network checks to the given proxy, as the system's proxy setting would.
    /// </summary>
    public void UseProxy(string proxy) => WebRequest.DefaultWebProxy = new WebProxy(proxy) { BypassProxyOnLocal = true };

    public void WriteConfiguration(string applications = "[]", string s3 = "{ \"Enabled\": false }")
    {
        // The raw string uses double-brace holes, so the JSON's single braces stay literal. The
        // defaults give no applications and S3 disabled, and the remote workspace is the current
        // Url.
        File.WriteAllText(Path.Combine(ClientFolder, PathConstants.ConfigurationFileName), $$"""
            {
              "RuntimeConfiguration": { "DebugMode": false, "LogLevel": "Debug" },
              "RemoteConfiguration": { "RemoteWorkspaceUrl": "{{Url}}", "ConfigurationFileUrl": "" },
              "ApplicationsConfiguration": { "Applications": {{applications}} },
              "S3Configuration": {{s3}}
            }
            """);
    }

    /// <summary>
    /// Constructs the context for the client folder, which makes it the one the runner takes.
    /// </summary>
    public UpdaterRuntimeContext CreateContext() => new(new BasePath(ClientFolder), new FileSystem());

    public string ReadApp(string path) => File.ReadAllText(Path.Combine(AppFolder, path));

    /// <summary>
    /// Reads from the source folder rather than the published one, so comparisons use the exact
    /// text the test wrote.
    /// </summary>
    public string ReadBuild(string version, string path) => File.ReadAllText(Path.Combine(Source, "builds", version, path));

    public void Dispose()
    {
        StopServers();
        WebRequest.DefaultWebProxy = _originalProxy;
        Directory.Delete(Root, true);
    }

    private static void WriteFiles(string folder, (string Path, string Content)[] files)
    {
        foreach (var (path, content) in files)
        {
            var file = Path.Combine(folder, path);
            // Relative paths such as sub/c.txt need their parent folders created first.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, content);
        }
    }

    private static Process Run(string script, string arguments)
    {
        // Scripts come from stubs/workspace under the repository root and run with python3. Output
        // is redirected so Serve can read the URL line, and redirection requires UseShellExecute
        // to be false.
        var startInfo = new ProcessStartInfo("python3", $"\"{Path.Combine(RepositoryRoot, "stubs", "workspace", script)}\" {arguments}")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        return Process.Start(startInfo)!;
    }

    private static string FindRepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Launcher.sln")))
        {
            // If no Launcher.sln exists on the way up to the filesystem root, Parent becomes null
            // and the loop throws.
            folder = folder.Parent!;
        }

        return folder.FullName;
    }
}

/// <summary>
/// Receives what the runner sends to the window, as MainViewModel does.
/// </summary>
public sealed class MessageRecorder : IDisposable,
    IRecipient<UpdateCheckFinishedMessage>, IRecipient<UpdateStartedMessage>, IRecipient<UpdateProgressMessage>,
    IRecipient<UpdateFinishedMessage>, IRecipient<ServerConnectionChangedMessage>, IRecipient<AppInitializedMessage>,
    IRecipient<LaunchAppMessage>, IRecipient<PatchNodeMessage>, IRecipient<ErrorMessage>,
    IRecipient<NetworkConnectionChangedMessage>
{
    /// <summary>
    /// Readers get a copy made under the lock, so a test can go through the results while the
    /// runner keeps sending.
    /// </summary>
    private readonly List<MessageBase> _messages = new();

    public MessageRecorder()
    {
        Messenger.RegisterAll(this);
    }

    /// <summary>
    /// Runs inside the sender's call, as the window's handlers do.
    /// </summary>
    public Action<MessageBase> OnMessage { get; set; } = _ => { };

    public List<T> All<T>() where T : MessageBase
    {
        lock (_messages)
        {
            return _messages.OfType<T>().ToList();
        }
    }

    /// <summary>
    /// Returns null when no message of that type was recorded, so a test that then reads one of its
    /// fields fails with an exception.
    /// </summary>
    public T Last<T>() where T : MessageBase => All<T>().LastOrDefault();

    public void Clear()
    {
        lock (_messages)
        {
            _messages.Clear();
        }
    }

    public void Receive(UpdateCheckFinishedMessage message) => Record(message);
    public void Receive(UpdateStartedMessage message) => Record(message);
    public void Receive(UpdateProgressMessage message) => Record(message);
    public void Receive(UpdateFinishedMessage message) => Record(message);
    public void Receive(ServerConnectionChangedMessage message) => Record(message);
    public void Receive(AppInitializedMessage message) => Record(message);
    public void Receive(LaunchAppMessage message) => Record(message);
    public void Receive(PatchNodeMessage message) => Record(message);
    public void Receive(ErrorMessage message) => Record(message);
    public void Receive(NetworkConnectionChangedMessage message) => Record(message);

    public void Dispose() => WeakReferenceMessenger.Default.UnregisterAll(this);

    private void Record(MessageBase message)
    {
        lock (_messages)
        {
            _messages.Add(message);
        }

        // Called after the lock is released, so a handler that calls back into the recorder or the
        // runner runs without holding it.
        OnMessage(message);
    }
}
