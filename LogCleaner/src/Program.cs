/*
 * Runs as a Windows service that, on a schedule, stops a fixed set of services, kills a leftover
 * process, deletes trace data files and then restarts what it stopped. Main with "-install" or
 * "-uninstall" registers or removes the service through sc.exe, and with no arguments hands the
 * Tool type and the TP trace items to ToolService. Tool.Start either runs one cleanup or starts a
 * timer that repeats it every TimerInterval days. Within a cleanup, wasRunning is shared between
 * the stop loop and the finally block, so only services this run stopped are started again.
 */
using System;
using System.Collections.Generic;

using MCP.Common;
using cytevio.interfaces;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace LogCleaner
{
    class Program
    {
        static void Main(string[] args)
        {
            // Any argument makes this an install or uninstall run, compared case-insensitively, so
            // "-INSTALL" also works. An unrecognised first argument does nothing and the process
            // exits; extra arguments are ignored.
            if(args.Length > 0)
            {
                if(args[0].ToLower() == "-install")
                {
                    // install service
                    string cmdText = "sc create \"SYVIVO LogCleaner Service\" binPath= \"" + Environment.ProcessPath + "\" DisplayName= \"SYVIVO LogCleaner Service\" start= \"auto\"";
                    // The sc command goes through cmd /c as one string, which keeps the quoted
                    // service name and the quoted binPath intact. WaitForExit makes sure the
                    // service exists before its description is set below.
                    var psi = new ProcessStartInfo("cmd", "/c " + cmdText);
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    var proc = new Process();
                    proc.StartInfo = psi;
                    proc.Start();
                    proc.WaitForExit();

                    // set description
                    string cmdDescription = "sc description \"SYVIVO LogCleaner Service\" \"SYVIVO LogCleaner\"";
                    var psi1 = new ProcessStartInfo("cmd", "/c " + cmdDescription);
                    psi1.UseShellExecute = false;
                    psi1.CreateNoWindow = true;
                    var proc1 = new Process();
                    proc1.StartInfo = psi1;
                    proc1.Start();
                    proc1.WaitForExit();
                }

                if (args[0].ToLower() == "-uninstall")
                {
                    string cmdText = "sc delete \"SYVIVO LogCleaner Service\"";
                    var psi = new ProcessStartInfo("cmd", "/c " + cmdText);
                    psi.RedirectStandardOutput = true;
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    var proc = new Process();
                    proc.StartInfo = psi;
                    proc.Start();
                    proc.WaitForExit();
                }
            }
            else
            {
                // Only reached with an empty args array, which is passed on as it is.
                var tool = new ToolService<Tool>();
               
                tool.Run(TP.Instance(), TP.LOGCLEANER_ARGUMENTS_ERROR, null, args);
            }
        }
    }

    public class Tool : IToolService
    {
        private IConfigurationFactory factory;
        private ITracer tracer;
        private IData settings;
        private Timer timer;

        /// <summary>
        /// Only factory is checked for null; tracer and config are stored as given and are used
        /// later by Start and RunLogCleanup.
        /// </summary>
        public Tool(IConfigurationFactory factory, ITracer tracer, IData config)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            this.factory = factory;
            this.tracer = tracer;
            this.settings = config;
        }

        /// <summary>
        /// Execute, Pause and Restart have empty bodies, and so does Stop below; all work starts
        /// from Start.
        /// </summary>
        public void Execute(IData args) { }

        public void Pause()
        {
        }

        public void Restart()
        {
        }

        public void Start(IData args)
        {
            // A TimerInterval of 0 runs a single cleanup on the calling thread. Any other value
            // becomes a repeating period, computed as a long so that, for example, 30 days =
            // 2,592,000,000 ms does not overflow an int.
            if (IDataFuncs.Int(settings, "TimerInterval") == 0)
                RunLogCleanup();
            else
            {
                // The interval setting is in days: 1 gives 1 * 24 * 60 * 60 * 1000 = 86,400,000
                // ms. Due time 0 runs the first cleanup at once.
                timer = new Timer(Tm_Elapsed, null, 0L, IDataFuncs.Int(settings, "TimerInterval") * 24L * 60 * 60 * 1000);
            }
        }

        /// <summary>
        /// Called by the timer on a thread-pool thread with the null state passed in Start.
        /// </summary>
        private void Tm_Elapsed (Object sender)
        {
            RunLogCleanup();
        }

        /// <summary>
        /// Stops the running services, kills the plugin manager process, deletes *.bin trace files
        /// and pluginmanager.log, optionally empties Temp, and always restarts the services it
        /// stopped. All paths are built under installLocation\SYVIVO_DM\trace\data.
        /// </summary>
        private void RunLogCleanup()
        {
            // Declared outside the try so the finally block can still see which services were
            // stopped after an exception.
            List<string> wasRunning = new List<string>();
            try
            {
                tracer.Trace(TP.LOGCLEANER_STARTING);

                // Services are stopped one at a time, in this order.
                List<string> services = new List<string>
                {
                    "SYVIVO Plugin Manager",
                    "SYVIVO Trace Agent",
                    "SYVIVO Trace Server",
                    "SYVIVO DMPortal Server",
                    "SYVIVO ESB Agent",
                    "SYVIVO Connector SP Agent",
                    "SYVIVO ESB Application Server",
                    "SYVIVO ESB Trigger Server",
                    "SYVIVO ETL Agent"
                };


                var deleteTemp = IDataFuncs.Bool(settings, "deleteTemp");
               
                string installLocation = IDataFuncs.Str(settings, "installLocation");

                //kill services
                services.ForEach(x =>
                {
                    try
                    {
                        // A name not installed on this machine makes Status throw
                        // InvalidOperationException; it is traced and the other services go on.
                        using var serviceController = new ServiceController(x);

                        // Only services in the Running state are stopped and recorded. One that is
                        // paused or still starting is left alone and is not started afterwards.
                        if (serviceController.Status == ServiceControllerStatus.Running)
                        {
                            // Recorded before Stop, so a service whose stop fails or times out
                            // still gets a start attempt at the end.
                            wasRunning.Add(x);
                            serviceController.Stop();
                            // WaitForStatus throws System.ServiceProcess.TimeoutException after one
                            // minute; the service is still restarted at the end.
                            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));
                        }
                    }
                    catch (Exception e)
                    {
                        // The service name is prefixed to the message so the trace shows which one
                        // failed.
                        tracer.Trace(TP.LOGCLEANER_STOPSERVICEERROR, x + ": " + e.Message);
                    }
                });
            
                //wait 10 seconds to make sure process has been killed
                Thread.Sleep(10000);
                //kill process
                KillProcess("SYVIVO.PluginManager");
                

                // If this folder does not exist, GetFiles throws DirectoryNotFoundException. The
                // outer catch traces it and skips every later deletion, but the services are still
                // restarted.
                DirectoryInfo traceData = new DirectoryInfo(Path.Combine(installLocation, "SYVIVO_DM", "trace", "data"));
                // AllDirectories makes the search recursive, so .bin files in Temp and other
                // subfolders are included.
                FileInfo[] bin = traceData.GetFiles("*.bin", SearchOption.AllDirectories);

                foreach (FileInfo file in bin)
                {
                    try
                    {
                        // Each file is deleted in its own try, so one locked file is traced and
                        // the rest are still removed.
                        file.Delete();
                    }catch(Exception e)
                    {
                        tracer.Trace(TP.LOGCLEANER_DELETINGFILESERROR, e);
                    }
                }

                // File.Delete does not throw when the file is missing. It does throw if the file
                // is locked, and that skips the Temp cleanup; the services are restarted anyway.
                File.Delete(Path.Combine(installLocation, "SYVIVO_DM", "trace", "data", "pluginmanager.log"));

                // The Temp folder's files and subfolders are cleaned only when deleteTemp is set.
                if (deleteTemp)
                {
                    // A missing Temp folder makes GetFiles throw. The outer catch handles that,
                    // but the files already deleted above stay deleted.
                    DirectoryInfo tempFiles = new DirectoryInfo(
                        Path.Combine(installLocation, "SYVIVO_DM", "trace", "data", "Temp"));

                    // Only top-level files are listed here; subfolders and their contents are
                    // removed by the recursive Delete(true) below.
                    foreach (FileInfo file in tempFiles.GetFiles())
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception e)
                        {
                            tracer.Trace(TP.LOGCLEANER_DELETINGFILESERROR, e);
                        }
                    }

                    foreach (DirectoryInfo file in tempFiles.GetDirectories())
                    {
                        try
                        {
                            file.Delete(true);
                        }
                        catch (Exception e)
                        {
                            tracer.Trace(TP.LOGCLEANER_DELETINGFILESERROR, e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The full exception text, including its stack trace, is traced.
                tracer.Trace(TP.LOGCLEANER_ERROR, e.ToString());
            }
            finally
            {
                //start services, also after a failed run
                wasRunning.ForEach(x =>
                {
                    try
                    {
                        // A new controller is created for each name and disposed after Start.
                        using var serviceController = new ServiceController(x);

                        // Start returns without waiting for the service to reach Running.
                        serviceController.Start();
                    }
                    catch (Exception e)
                    {
                        tracer.Trace(TP.LOGCLEANER_STARTSERVICEERROR, x + ": " + e.Message);
                    }
                });
            }
        }

        public void Stop()
        {
           
        }

        private void KillProcess(string processName)
        {
            // Every process with this name is killed, not just the first one found.
            foreach (var process in Process.GetProcessesByName(processName))
            {
                // Kill on a process that has already exited throws, which also lands in the outer
                // catch; the stopped services are still restarted.
                process.Kill();
                // Waiting for exit means the process has ended before the trace files it may hold
                // are deleted.
                process.WaitForExit();
            }
        }
    }

    // Tracing Properties - that can be viewed on the Trace Client
    class TP : TPBase
    {
        public static TraceItem LOGCLEANER_STARTING = new TraceItem(1, TraceSeverity.Information, "starting application");
        public static TraceItem LOGCLEANER_DONE = new TraceItem(2, TraceSeverity.Information, "Done....");
        public static TraceItem LOGCLEANER_STOPPINGSERVICE = new TraceItem(3, TraceSeverity.Information, "Stopping service");
        public static TraceItem LOGCLEANER_STOPSERVICEERROR = new TraceItem(4, TraceSeverity.Error, "Failed to stop a service, service: {0}");
        public static TraceItem LOGCLEANER_STARTSERVICEERROR = new TraceItem(5, TraceSeverity.Error, "Failed to start a service, service: {0}");
        public static TraceItem LOGCLEANER_DELETINGFILESERROR = new TraceItem(6, TraceSeverity.Error, "error while deleting files: {0}");
        public static TraceItem LOGCLEANER_ARGUMENTS_ERROR = new TraceItem(7, TraceSeverity.Error, "Error parsing arguments: {0}");
        public static TraceItem LOGCLEANER_ERROR = new TraceItem(8, TraceSeverity.Error, "Error: {0}");


        /// <summary>
        /// Created on the first call to Instance; later calls return the same object.
        /// </summary>
        private static TP instance;

        private TP() { }

        internal static TP Instance()
        {
            if (instance == null)
                instance = new TP();

            return instance;
        }

        public override int DefaultBlockID
        {
            get { return 1004; }
        }

        public override void GetCategories()
        {
            // Registers a single category, using DefaultBlockID as its block ID.
            Categories.Add(new TPCat("LOGCLEANER", "LOGCLEANER", DefaultBlockID));
        }
    }
}
