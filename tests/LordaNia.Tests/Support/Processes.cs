/*
 * Finds and starts the built programs for end-to-end tests. Build locates the repository and the
 * output folder of the current build configuration. RunningProcess runs a dll through dotnet and
 * kills its whole process tree on dispose. ServiceHome gives the Core service its own install
 * copy, names and folders, and the Orchestrator class starts the stub server on a free port and
 * waits until it answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LordaNia.Tests.Support;

/// <summary>Paths of the built programs in this checkout.</summary>
internal static class Build
{
    /// <summary>
    /// Found once per process by walking up from the test binaries.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();

    // The tests run from tests/LordaNia.Tests/bin/<Configuration>/net10.0.
    private static string Configuration => new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;

    /// <summary>
    /// For a test base of bin/Debug/net10.0 the configuration is Debug, so "src/LordaNia.Service"
    /// maps to &lt;root&gt;/src/LordaNia.Service/bin/Debug/net10.0.
    /// </summary>
    public static string OutputOf(string projectDir) => Path.Combine(RepoRoot, projectDir, "bin", Configuration, "net10.0");

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "LordaNia.sln"))) dir = dir.Parent;
        // Throws if no parent folder holds the solution file.
        return dir?.FullName ?? throw new InvalidOperationException("LordaNia.sln not found above the test binaries.");
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the operating system choose a free loopback port. The listener is
        // disposed at once, so the port is free again when it is returned.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>A started program, killed with its children on dispose.</summary>
internal sealed class RunningProcess : IDisposable
{
    private readonly Process _process;

    public RunningProcess(string workingDir, string dll, IEnumerable<string> args, IDictionary<string, string> env)
    {
        // Both output streams are redirected so the child's console output goes nowhere visible.
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDir, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // These variables are added to the environment the child inherits, and each one replaces
        // any existing value with the same name.
        foreach (var (key, value) in env) info.Environment[key] = value;
        _process = Process.Start(info)!;
        // The streams are read with empty handlers, so the child never blocks on a full output
        // pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public bool HasExited => _process.HasExited;

    public void Dispose()
    {
        // The process can exit between the check and the kill, in which case the exception is
        // ignored.
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        // Waits up to 10 seconds for the process to exit before its handle is released.
        _process.WaitForExit(10_000);
        _process.Dispose();
    }
}

/// <summary>
/// One install of the Core service: its own copy of the build output (the resolver TOML is
/// written beside the binaries), app name, pipe name, log directory and data directory.
/// </summary>
internal sealed class ServiceHome : IDisposable
{
    public ServiceHome()
    {
        // Ten hex characters from a new GUID make the app and pipe names unique, so installs
        // running in parallel do not collide.
        var id = Guid.NewGuid().ToString("N")[..10];
        AppName = "LordaNiaTest" + id;
        PipeName = AppName + ".Core";
        Root = Directory.CreateTempSubdirectory("lordania-").FullName;
        InstallDir = Path.Combine(Root, "install");
        // Each home gets its own copy of the service build, so files the service writes beside its
        // binaries do not touch the shared output.
        CopyDirectory(Build.OutputOf(Path.Combine("src", "LordaNia.Service")), InstallDir);
        // The data folder is named after the app, under the machine-wide application data folder,
        // so it has to be created and removed separately from Root.
        DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppName);
        Directory.CreateDirectory(DataDir);
    }

    public string AppName { get; }
    public string PipeName { get; }
    public string Root { get; }
    public string InstallDir { get; }
    public string DataDir { get; }
    public string LogDir => Path.Combine(Root, "logs");
    /// <summary>
    /// The resolver configuration that the service writes beside its binaries.
    /// </summary>
    public string TomlPath => Path.Combine(InstallDir, "dnscrypt-proxy.toml");
    public string OptionsDbPath => Path.Combine(DataDir, "data.db");
    public string StatisticsDbPath => Path.Combine(DataDir, "dns_log.db");

    /// <summary>Starts the service; the API link defaults to a closed loopback port.</summary>
    public RunningProcess Start(string apiLink = "http://127.0.0.1:1") =>
        new(InstallDir, Path.Combine(InstallDir, "LordaNia.Service.dll"), [], new Dictionary<string, string>
        {
            ["EnvSettings__AppName"] = AppName,
            ["EnvSettings__PipeName"] = PipeName,
            ["EnvSettings__BaseLogDirectory"] = Root,
            ["EnvSettings__ApiLink"] = apiLink,
        });

    /// <summary>
    /// Joins the text of every file in the log folder, or returns an empty string if the folder
    /// does not exist yet.
    /// </summary>
    public string ReadLogs() =>
        string.Join("\n", Directory.Exists(LogDir)
            ? Directory.GetFiles(LogDir).Select(f => ReadShared(f))
            : []);

    private static string ReadShared(string path)
    {
        // Sharing read, write and delete lets the file be read while the running service still
        // holds it open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    public void Dispose()
    {
        // Each delete ignores IO errors, such as files still held by a process that is shutting
        // down, and the second delete still runs.
        try { Directory.Delete(Root, true); } catch (IOException) { }
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }

    private static void CopyDirectory(string from, string to)
    {
        // Target paths are made by replacing the source prefix with the target in each path.
        // Folders are created before files are copied into them.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        // This also creates the target when the source has no subfolders.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to));
    }
}

/// <summary>The Orchestrator stand-in on a free loopback port, with its own app-version file.</summary>
internal sealed class Orchestrator : IDisposable
{
    private readonly RunningProcess _process;

    /// <summary>
    /// The versions are raw JSON array items, so each default includes its quotes.
    /// </summary>
    public Orchestrator(string supported = "\"1.4.2\"", string recommended = "\"1.4.2\"")
    {
        AppVersionsFile = Path.Combine(Directory.CreateTempSubdirectory("orchestrator-").FullName, "app-versions.json");
        // The versions file is written before the process starts, so it exists from the server's
        // first request.
        SetVersions(supported, recommended);
        var output = Build.OutputOf(Path.Combine("stubs", "Orchestrator"));
        // The stub is told to listen on a loopback port chosen free just before.
        ApiLink = $"http://127.0.0.1:{Build.FreePort()}";
        _process = new RunningProcess(output, Path.Combine(output, "Orchestrator.dll"),
            ["--urls", ApiLink, "--AppVersionsFile", AppVersionsFile], new Dictionary<string, string>());
        // The constructor blocks until the server answers, so callers can use ApiLink at once.
        WaitUntilUp();
    }

    public string ApiLink { get; }
    public string AppVersionsFile { get; }

    /// <summary>Rewrites the versions the stand-in publishes for windows (JSON array items).</summary>
    public void SetVersions(string supported, string recommended) =>
        File.WriteAllText(AppVersionsFile, $$"""{ "windows": { "supported": [{{supported}}], "recommended": [{{recommended}}] } }""");

    private void WaitUntilUp()
    {
        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // Any success status from this endpoint counts as up. Blocking on Result wraps
                // connection failures in an AggregateException.
                if (http.GetAsync(ApiLink + "/server/key").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(200);
        }
        throw new TimeoutException("The Orchestrator stand-in did not come up.");
    }

    public void Dispose()
    {
        // The process is stopped first and then its temporary versions folder is deleted.
        _process.Dispose();
        try { Directory.Delete(Path.GetDirectoryName(AppVersionsFile)!, true); } catch (IOException) { }
    }
}
