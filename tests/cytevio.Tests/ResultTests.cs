/*
 * Checks the result types: values that carry messages, Failure and Info(), conversion of a result
 * to another value type, and TraceError. It also covers TryCatch, Using and the collection helpers
 * ForEach, Loop, With, While and IfThen. RecordingTracer turns each traced item into text so tests
 * can compare exactly what was traced, and Res records whether it was disposed.
 */
namespace cytevio.Tests;

public class ResultTests
{
    class RecordingTracer : ITracer
    {
        public readonly List<string> Lines = new List<string>();
        public TraceSeverity HighestSeverity { get; set; }
        /// <summary>
        /// Each trace becomes the ID followed by its arguments joined by '|'. For example, ID 4
        /// with the argument "Error: bad" gives "4 Error: bad".
        /// </summary>
        public void Trace(TraceItem item, params object[] args) => Lines.Add(item.ID + " " + string.Join("|", args));
        public void ParseTP(TPBase tp) { }
        public void Dispose() { }
    }

    class Res : IDisposable
    {
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void ResultsCarryMessagesAndInfo()
    {
        var ok = Helper.TryCatch(() => "v".AsRV(MsgType.Warn, "careful"));
        Assert.Equal(("v", false, "Warn: careful"), (ok.Value, ok.Failure, ok.Info()));
        // An exception thrown inside TryCatch becomes a failed result with a default value and the
        // exception message as an Error.
        var failed = Helper.TryCatch<string>(() => throw new InvalidOperationException("boom"));
        Assert.Equal((null, true, "Error: boom"), (failed.Value, failed.Failure, failed.Info()));
        IResult<object> covariant = failed;
        // Converting a failed result, viewed as IResult<object>, to a bool result keeps its
        // messages and gives false.
        var carried = RVHelper.AsRV<bool>(covariant);
        Assert.Equal((false, "Error: boom"), (carried.Value, carried.Info()));
        // Check() throws an ApplicationException whose message is the text without the "Error: "
        // prefix.
        Assert.Equal("boom", Assert.Throws<ApplicationException>(() => carried.Check()).Message);
    }

    [Fact]
    public void FailureIsErrorOrFail_InfoListsAll_TraceErrorTracesFailures_OnErrorRunsOnException()
    {
        // Fail counts as a failure just as Error does.
        Assert.True(1.AsRV(MsgType.Fail, "f").Failure);
        var r2 = new RV<int>(1, new[] { new Msg(MsgType.Warn, "w"), new Msg(MsgType.Error, "e") });
        // Info() puts each message on its own line, and one Error among warnings makes the whole
        // result a failure.
        Assert.Equal((true, "Warn: w" + Environment.NewLine + "Error: e"), (r2.Failure, r2.Info()));
        var tracer = new RecordingTracer();
        var item = new TraceItem(4, TraceSeverity.Error, "{0}");
        var failed = 0.AsRV(MsgType.Error, "bad");
        // TraceError returns the same object so it can be chained, and it traces only failures:
        // the warning result on the next line adds nothing.
        Assert.Same(failed, failed.TraceError(tracer, item));
        1.AsRV(MsgType.Warn, "w").TraceError(tracer, item);
        Assert.Equal(new[] { "4 Error: bad" }, tracer.Lines);

        int errors = 0;
        // The onError action runs only when the delegate throws, so the count ends at 1.
        Helper.TryCatch(() => 1.AsRV(), () => errors++);
        var r = Helper.TryCatch<int>(() => throw new Exception("x"), () => errors++);
        Assert.Equal((1, "Error: x"), (errors, r.Info()));
    }

    [Fact]
    public void Helpers_RunTheirActions()
    {
        var res = new Res();
        // Using returns the function's value and disposes the resource afterwards.
        Assert.Equal(5, Helper.Using(() => res, d => 5));
        Assert.True(res.Disposed);

        var seen = new List<int>();
        ((IEnumerable<int>)new[] { 1, 2 }).ForEach(seen.Add);
        // Loop(3, ...) runs for 0, 1 and 2, adding 0, 10 and 20. With then adds 99 and passes the
        // same list on.
        var l = seen.Loop(3, i => seen.Add(i * 10)).With(x => x.Add(99));
        int n = 0;
        // While repeats as long as the condition holds, adding 0 and then 1 while n climbs to 2.
        l.While(() => n < 2, x => x.Add(n++));
        Assert.Equal(new[] { 1, 2, 0, 10, 20, 99, 0, 1 }, l);
        // IfThen<string> gives the supplied value when the receiver is a string, and otherwise
        // gives the receiver itself.
        Assert.Equal("r", "s".IfThen<string>("r"));
        Assert.Equal(3, 3.IfThen<string>("r"));
    }
}
