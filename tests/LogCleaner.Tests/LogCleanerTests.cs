using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// Runs LogCleaner's Main with the stand-in `cmd` on PATH and the stand-in service states in a fresh
// SC_STANDIN_DIR; cleanups read the config.json written beside the entry assembly (restored after).
public class LogCleanerTests : IDisposable
{
    static readonly string[] Services = { "SYVIVO Plugin Manager", "SYVIVO Trace Agent", "SYVIVO Trace Server",
        "SYVIVO DMPortal Server", "SYVIVO ESB Agent", "SYVIVO Connector SP Agent", "SYVIVO ESB Application Server",
        "SYVIVO ESB Trigger Server", "SYVIVO ETL Agent" };
    const string Me = "SYVIVO LogCleaner Service";

    readonly string state = Path.Combine(Path.GetTempPath(), "lc-sc-" + Guid.NewGuid().ToString("N"));
    readonly string site = Path.Combine(Path.GetTempPath(), "lc-site-" + Guid.NewGuid().ToString("N"));
    static readonly string bin = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
    readonly string config = Path.Combine(bin, "config.json");
    readonly string log = Path.Combine(bin, "LogCleaner.log");
    readonly string savedConfig;
    readonly int logStart;

    public LogCleanerTests()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "ServiceControl", "cmd"))) dir = Path.GetDirectoryName(dir);
        var stubs = Path.Combine(dir, "stubs", "ServiceControl");
        var path = Environment.GetEnvironmentVariable("PATH");
        if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("SC_STANDIN_DIR", state);
        Directory.CreateDirectory(state);
        savedConfig = File.ReadAllText(config);
        logStart = File.Exists(log) ? File.ReadAllText(log).Length : 0;
    }

    public void Dispose()
    {
        File.WriteAllText(config, savedConfig);
        Directory.Delete(state, true);
        if (Directory.Exists(site)) Directory.Delete(site, true);
    }

    static void Run(params string[] args) => typeof(LogCleaner.Tool).Assembly.EntryPoint.Invoke(null, new object[] { args });

    string Status(string service) => File.ReadAllText(Path.Combine(state, service, "status")).Trim();
    void SetStatus(string service, string status)
    {
        Directory.CreateDirectory(Path.Combine(state, service));
        File.WriteAllText(Path.Combine(state, service, "status"), status);
    }
    string NewLog() => File.Exists(log) ? File.ReadAllText(log).Substring(logStart) : "";

    static void Until(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(60); !done(); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    // The install folder: installLocation/SYVIVO_DM/trace/data with its pluginmanager.log and Temp.
    string Data => Path.Combine(site, "SYVIVO_DM", "trace", "data");
    string PluginLog => Path.Combine(Data, "pluginmanager.log");
    string Temp => Path.Combine(Data, "Temp");

    // Lays out the install folder and starts a cleanup run as Program does with no arguments; the run
    // then waits for Ctrl+C, so it is left on a background thread.
    void StartCleanup(bool deleteTemp = true, int timerInterval = 0)
    {
        Directory.CreateDirectory(Path.Combine(Data, "sub"));
        Directory.CreateDirectory(Path.Combine(Temp, "inner"));
        foreach (var f in new[] { Path.Combine(Data, "a.bin"), Path.Combine(Data, "sub", "b.bin"), Path.Combine(Data, "keep.txt"),
            PluginLog, Path.Combine(Temp, "t.tmp"), Path.Combine(Temp, "c.bin"), Path.Combine(Temp, "inner", "x") })
            File.WriteAllText(f, "x");
        File.WriteAllText(config, $"{{ \"TimerInterval\": {timerInterval}, \"deleteTemp\": {(deleteTemp ? "true" : "false")}, \"installLocation\": "
            + Newtonsoft.Json.JsonConvert.ToString(site) + " }");
        new Thread(() => Run()) { IsBackground = true }.Start();
    }

    [Fact]
    public void InstallCreatesTheServiceWithItsDescription()
    {
        Run("-install");

        Assert.Equal("Stopped", Status(Me));
        Assert.Equal("SYVIVO LogCleaner", File.ReadAllText(Path.Combine(state, Me, "description")).Trim());
        var binPath = File.ReadAllText(Path.Combine(state, Me, "binPath")).Trim();
        Assert.Equal(Environment.ProcessPath, binPath);
        Assert.DoesNotMatch(@"\.dll$", binPath);
    }

    [Fact]
    public void UninstallDeletesTheService()
    {
        SetStatus(Me, "Stopped");

        Run("-uninstall");

        Assert.False(Directory.Exists(Path.Combine(state, Me)));
    }

    // deleteTemp false keeps Temp's contents but not its .bin files; TimerInterval 30 (days) cleans at once.
    [Theory, InlineData(true, 0), InlineData(false, 30)]
    public void CleanupStopsRunningServicesDeletesTheFilesAndStartsOnlyThoseAgain(bool deleteTemp, int timerInterval)
    {
        var running = new[] { Services[0], Services[3], Services[8] };
        foreach (var s in Services) SetStatus(s, running.Contains(s) ? "Running" : "Stopped");

        StartCleanup(deleteTemp, timerInterval);

        Until(() => running.All(s => Status(s) == "Stopped"));
        Until(() => running.All(s => Status(s) == "Running"));
        Assert.All(Services.Except(running), s => Assert.Equal("Stopped", Status(s)));
        Assert.Equal(deleteTemp ? new[] { "keep.txt" } : new[] { "keep.txt", "t.tmp", "x" },
            Directory.GetFiles(Data, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(f => f));
        Assert.False(File.Exists(PluginLog));
        Assert.Equal(deleteTemp ? 0 : 2, Directory.GetFileSystemEntries(Temp).Length);
        Assert.Contains("LOGCLEANER_STARTING: starting application", NewLog());
    }

    // A listed service that is not installed is traced and passed over; a failure later in the run
    // (here a missing Temp folder) still starts the stopped services again.
    [Fact]
    public void MissingServiceIsSkipped_AndAFailedRunStillRestartsTheStoppedServices()
    {
        var running = new[] { Services[1], Services[8] };
        foreach (var s in Services.Where(s => s != "SYVIVO ESB Agent")) SetStatus(s, running.Contains(s) ? "Running" : "Stopped");

        StartCleanup();
        Directory.Delete(Temp, true);

        Until(() => NewLog().Contains("LOGCLEANER_ERROR: Error: System.IO.DirectoryNotFoundException"));
        Until(() => running.All(s => Status(s) == "Running"));
        Assert.Contains("LOGCLEANER_STOPSERVICEERROR: Failed to stop a service, service: SYVIVO ESB Agent", NewLog());
        Assert.Equal(new[] { "keep.txt" }, Directory.GetFiles(Data, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
    }
}
