/*
 * Hosts an IToolService implementation either as a Windows service or as a console process. Run
 * turns the "key=value" arguments into one IData and builds the tool by reflection from the
 * factory, tracer and settings. It then takes one of two paths. Under the service manager,
 * Service's callbacks drive Start, Stop, Pause and Restart. Otherwise Run calls Start itself and
 * blocks until Ctrl+C or SIGTERM, then calls Stop.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using cytevio.data.common;
using cytevio.interfaces;
using cytevio.tracing;

namespace MCP.Common
{
    public interface IToolService
    {
        void Execute(IData args);
        void Pause();
        void Restart();
        void Start(IData args);
        void Stop();
    }

    public static class IDataFuncs
    {
        public static int Int(IData data, string key) => data.Int(key);
        public static bool Bool(IData data, string key) => data.Bool(key);
        public static string Str(IData data, string key) => data.Str(key);
    }

    /// <summary>
    /// The program's start: builds the tool from the factory, its settings (AppConfig.Load()) and a
    /// tracer writing to "{assembly of T}.log" beside the entry assembly, then runs it as a Windows
    /// service, or from a console until Ctrl+C or SIGTERM. Arguments "key=value" go to Start.
    /// </summary>
    public class ToolService<T> where T : IToolService
    {
        public void Run(TPBase tp, TraceItem argumentsError, object unused, string[] args)
        {
            var factory = new ConfigurationFactory();
            var settings = AppConfig.Load();
            var tracer = new Tracer(tp, new TraceToLogFile(typeof(T).Assembly.GetName().Name + ".log", false));

            var data = factory.Create();
            foreach (var arg in args)
            {
                // The key must not be empty. Both "=x" (i = 0) and "x" (i = -1) trace
                // argumentsError with that argument and end Run before any tool exists. Only the
                // first '=' splits, so "a=b=c" sets a to "b=c", and a repeated key keeps its last
                // value.
                var i = arg.IndexOf('=');
                if (i <= 0)
                {
                    tracer.Trace(argumentsError, arg);
                    return;
                }
                data[arg.Substring(0, i)] = arg.Substring(i + 1);
            }

            // T needs a public constructor taking (factory, tracer, settings) in that order, or
            // CreateInstance throws here.
            var tool = (T)Activator.CreateInstance(typeof(T), factory, tracer, settings);

            // On Windows, a non-interactive session is taken to mean the service manager started
            // the process. ServiceBase.Run blocks until the service ends, and the tool is started
            // from OnStart rather than from here.
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                ServiceBase.Run(new Service(tool, data));
                return;
            }

            // Setting Cancel stops the runtime from ending the process on the signal. Wait then
            // returns, the registrations are disposed, and Stop still runs.
            using (var stop = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            {
                tool.Start(data);
                stop.Wait();
            }
            tool.Stop();
        }

        /// <summary>
        /// CanPauseAndContinue lets the service manager send Pause and Continue, which map to Pause
        /// and Restart. The args the manager passes to OnStart are ignored; the data parsed from
        /// the command line is used instead.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        class Service : ServiceBase
        {
            readonly T tool;
            readonly IData data;

            public Service(T tool, IData data)
            {
                this.tool = tool;
                this.data = data;
                CanPauseAndContinue = true;
            }

            protected override void OnStart(string[] args) => tool.Start(data);
            protected override void OnStop() => tool.Stop();
            protected override void OnPause() => tool.Pause();
            protected override void OnContinue() => tool.Restart();
        }
    }
}
