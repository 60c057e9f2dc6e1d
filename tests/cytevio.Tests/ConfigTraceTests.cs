using System.Reflection;
using cytevio.tracing;

namespace cytevio.Tests;

// Each TPBase class is parsed once per process: its static items take their codes for good.
public class RunTP : TPBase
{
    public static TraceItem Run_Started = new TraceItem(1, TraceSeverity.Info, "started {0}", new[] { "what" });
    public static TraceItem Run_Failed = new TraceItem(2, TraceSeverity.Error, "failed {0}");
    public static TraceItem Run_Off = new TraceItem(3, TraceSeverity.Info, "off");
    public static TraceItem Io_Fatal = new TraceItem(5, 4, TraceSeverity.Fatal, "fatal");
    public static TraceItem Io_Down = new TraceItem(5, 5, TraceSeverity.Fatal, "down");
    public override int DefaultBlockID => 7;
    public override void GetCategories()
    {
        Categories.Add(new TPCat("Run", "Running", 7));
        Categories.Add(new TPCat("Io", "IO", 5));
    }
}

public abstract class BadTP : TPBase
{
    public override int DefaultBlockID => 8;
    public override void GetCategories() => Categories.Add(new TPCat("Run", "Running", 8));
}

public class NoPrefixTP : BadTP { public static TraceItem Unknown = new TraceItem(1, TraceSeverity.Info, "x"); }

public class TwiceTP : BadTP
{
    public static TraceItem Run_A = new TraceItem(1, TraceSeverity.Info, "a");
    public static TraceItem Run_B = new TraceItem(1, TraceSeverity.Info, "b");
}

public class NamesTP : BadTP { public static TraceItem Run_A = new TraceItem(1, TraceSeverity.Info, "a {0}", new[] { "x", "y" }); }

public class MatrixTP : TPBase
{
    static readonly MatrixTP instance = new MatrixTP();
    static MatrixTP Instance() => instance;
    public static TraceItem Gen_One = new TraceItem(1, TraceSeverity.Error, "one {0} {1}", new[] { "a", "b" });
    public static TraceItem Gen_Two = new TraceItem(3, 2, TraceSeverity.Info, "two");
    public override int DefaultBlockID => 9;
    public override void GetCategories() => Categories.Add(new TPCat("Gen", "Generator", 9));
}

[Collection("entry folder")]
public class ConfigTraceTests : IDisposable
{
    static readonly string entryConfig = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "config.json");
    readonly List<string> dirs = new();

    string TempDir() => Directory.CreateTempSubdirectory("cytevio").FullName.With(dirs.Add);

    public void Dispose()
    {
        foreach (var dir in dirs)
            Directory.Delete(dir, true);
    }

    [Fact]
    public void AppConfigUpdateThenLoad()
    {
        var dir = TempDir();
        var cfg = F.Create().Set("Name", "x").Set("Port", 81);
        cfg.Data("Db").Set("Server", "s");
        Assert.Same(cfg, AppConfig.Update(cfg, dir));
        var back = AppConfig.Load(dir);
        Assert.Equal((81, "s"), (back.Int("port"), back.Data("db").Str("server")));
        Assert.Contains("\n", File.ReadAllText(Path.Combine(dir, "config.json")));
        Assert.Empty(AppConfig.Load(dir, "missing.json").Keys);
    }

    [Fact]
    public void Load_ReadsEntryConfigJson_ElseAppSettings_AndExeConfigOfTheCaller()
    {
        File.Delete(entryConfig);
        Assert.Equal("appSettings", AppConfig.Load().Str("source"));
        File.WriteAllText(entryConfig, "{\"Source\":\"json\",\"N\":2}");
        try
        {
            var json = AppConfig.Load();
            Assert.Equal(("json", 2), (json.Str("source"), json.Int("n")));
            // an .exe.config name reads that file's appSettings
            var dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "Other.exe.config"), "<configuration><appSettings><add key=\"Source\" value=\"exe\"/></appSettings></configuration>");
            var exe = AppConfig.Load(dir, "Other.exe.config");
            Assert.Equal(new[] { "Source" }, exe.Keys);
            Assert.Equal("exe", exe.Str("Source"));
        }
        finally { File.Delete(entryConfig); }
    }

    class Lines : ITraceProcessor
    {
        public string Last;
        public void Process(DateTime dtUtc, string traceKey, uint tpCode, TraceSeverity severity, string message, params object[] args) => Last = string.Format(message, args);
    }

    [Fact]
    public void TracerWritesLogLines_DisablesListedItems_KeepsHighestSeverity()
    {
        var log = Path.Combine(TempDir(), "t.log");
        File.WriteAllText(log, "old\n");
        File.WriteAllText(entryConfig, "{\"TraceDisabledItems\":\"Run_Off," + (5 << 10 | 4) + "\"}");
        var tp = new RunTP();
        try
        {
            using (var tracer = new Tracer(tp, new TraceToLogFile(log, true, "$(TPCode) $(Severity) $(TraceKey): $(Message)")))
            {
                tracer.Trace(RunTP.Run_Started, "job");
                tracer.Trace(RunTP.Run_Off);
                Assert.Equal(TraceSeverity.Info, tracer.HighestSeverity);
                tracer.Trace(RunTP.Io_Down);
                tracer.Trace(RunTP.Run_Failed, new Exception("bad"));
                Assert.Equal(TraceSeverity.Fatal, tracer.HighestSeverity);
            }
        }
        finally { File.Delete(entryConfig); }
        Assert.Equal(new[] { "7169 Info Run_Started: started job", "5125 Fatal Io_Down: down", "7170 Error Run_Failed: failed System.Exception: bad" }, File.ReadAllLines(log));
        Assert.Equal((true, false, false), (RunTP.Run_Started.Enabled, RunTP.Run_Off.Enabled, RunTP.Io_Fatal.Enabled));
        Assert.Same(RunTP.Run_Failed, tp.TPCode2TraceItems[7 << 10 | 2]);
        // a parsed TPBase is not parsed again
        var second = new Lines();
        new Tracer(tp, second).Trace(RunTP.Run_Started, "again");
        Assert.Equal("started again", second.Last);
    }

    [Fact]
    public void ParseTP_RefusesBadNamesDuplicateCodesAndSurplusParameterNames_NullTracerKeepsSeverity()
    {
        Assert.Contains("Invalid Fieldname Unknown", Assert.Throws<ApplicationException>(() => new Tracer(new NoPrefixTP(), new Lines())).Message);
        Assert.Equal("Combination of BlockID/ID must be unique", Assert.Throws<ApplicationException>(() => new Tracer(new TwiceTP(), new Lines())).Message);
        Assert.Throws<ArgumentOutOfRangeException>(() => new Tracer(new NamesTP(), new Lines()));
        Assert.Throws<ArgumentNullException>(() => new Tracer(null, new Lines()));

        var nt = new NullTracer();
        nt.Trace(new TraceItem(1, TraceSeverity.Information, ""));
        Assert.Equal(TraceSeverity.Info, nt.HighestSeverity);
        nt.Trace(new TraceItem(1, TraceSeverity.Error, ""));
        Assert.Equal(TraceSeverity.Error, nt.HighestSeverity);
    }

    [Fact]
    public void TraceMatrixOverAFolderOfAssemblies()
    {
        var dir = TempDir();
        File.Copy(typeof(MatrixTP).Assembly.Location, Path.Combine(dir, "cytevio.Tests.dll"));
        File.WriteAllText(Path.Combine(dir, "junk.dll"), "not an assembly");
        Directory.CreateDirectory(Path.Combine(dir, "Trace", "Data", "Config"));
        Assert.Equal("Finished", new TraceMatrixGen().Generate(dir, true));
        var lines = File.ReadAllLines(Path.Combine(dir, "Trace", "Data", "Config", "TraceMatrix.csv"));
        Assert.Equal(new[]
        {
            "ID\tName\tCategory\tLevel\tTemplate\tParamNames",
            $"{3 << 10 | 2}\tGen_Two\tGenerator\t0\ttwo\t",
            $"{9 << 10 | 1}\tGen_One\tGenerator\t2\tone {{0}} {{1}}\ta,b",
        }, lines);
        Assert.Throws<DirectoryNotFoundException>(() => new TraceMatrixGen().Generate(Path.Combine(dir, "none"), true));
    }
}
