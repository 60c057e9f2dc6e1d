/*
 * Declares tracing: a disposable tracer with a settable HighestSeverity that takes trace items,
 * and processors that receive each entry with its UTC time, key, code, severity and message.
 */
using System;

namespace cytevio.interfaces
{
    /// <summary>Ordered so that a severity of Error and above is an error</summary>
    public enum TraceSeverity
    {
        Info,
        Information,
        Error,
        Fatal
    }

    public enum EscapeType
    {
        None,
        Xml,
        Sql
    }

    public interface ITracer : IDisposable
    {
        TraceSeverity HighestSeverity { get; set; }

        void Trace(TraceItem item, params object[] args);

        void ParseTP(TPBase tp);
    }

    public interface ITraceProcessor
    {
        void Process(DateTime dtUtc, string traceKey, uint tpCode, TraceSeverity severity, string message, params object[] args);
    }
}
