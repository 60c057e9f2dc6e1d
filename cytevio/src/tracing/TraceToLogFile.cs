/*
 * Writes each trace event as one line appended to a text file, built from a template with $(Name)
 * placeholders. The constructor resolves the path, optionally empties the file and notes which
 * placeholders the template uses. Process then fills only those values into a shared IData under a
 * lock and passes the template to TextUtil.FillTemplate.
 */
using cytevio.data.common;
using cytevio.interfaces;
using cytevio.util.common;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace cytevio.tracing
{
    public class TraceToLogFile : ITraceProcessor
    {
        string filename;
        string lineTemplate;
        string dtFormat;

        //these flags are initialized later on the options are parsed
        bool formatUtc;
        bool formatLocal;
        bool formatTracekey;
        bool formatTpCode;
        bool formatMessage;
        bool formatSeverity;
        bool formatSeverityNr;

        IData options;
        public TraceToLogFile(string filename, bool overwrite, string lineTemplate = "$(DtLocal): $(Severity): $(TraceKey): $(Message)", string dtFormat = "yyyy.MM.dd HH:mm:ss.fff")
        {
            if (filename == null) throw new ArgumentNullException("filename");

            // A relative name is resolved against the directory of the entry assembly, not the
            // current working directory.
            if (!Path.IsPathRooted(filename))
            {
                filename = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), filename);
            }





            this.filename = filename;
            // Templates ending in \n, including \r\n, are kept as they are; others get
            // Environment.NewLine, so each Process call writes a whole line.
            if (!lineTemplate.EndsWith("\n"))
            {
                lineTemplate += Environment.NewLine;
            }
            this.lineTemplate = lineTemplate;
            this.dtFormat = dtFormat;

            // Overwrite only truncates an existing file; a missing file is created by the first
            // append.
            if (overwrite)
            {
                if (File.Exists(filename))
                    File.WriteAllText(filename, ""); //clear file
            }

            //init default context and flags
            options = new ConfigurationFactory().Create();

            // The flags are fixed here, and Process sets only the values whose placeholder appears
            // in the template. The options object lives as long as the processor: keys are
            // overwritten on each call and never removed.
            formatUtc = lineTemplate.Contains("$(DtUtc)");
            formatLocal = lineTemplate.Contains("$(DtLocal)");
            formatTracekey = lineTemplate.Contains("$(TraceKey)");
            formatTpCode = lineTemplate.Contains("$(TPCode)");
            formatMessage = lineTemplate.Contains("$(Message)");
            formatSeverity = lineTemplate.Contains("$(Severity)");
            formatSeverityNr = lineTemplate.Contains("$(SeverityNr)");
        }


        object processLock = new object();
        public void Process(DateTime dtUtc, string traceKey, uint tpCode, TraceSeverity severity, string message, params object[] args)
        {
            lock (processLock)
            {
                if (formatUtc)
                {
                    options["DtUtc"] = dtUtc.ToString(dtFormat);
                }
                if (formatLocal)
                {
                    options["DtLocal"] = dtUtc.ToLocalTime().ToString(dtFormat);
                }

                if (formatTracekey)
                {
                    options["TraceKey"] = traceKey;
                }
                if (formatTpCode)
                {
                    options["TPCode"] = tpCode;
                }

                if (formatSeverity)
                {
                    options["Severity"] = severity;
                }
                if (formatSeverityNr)
                {
                    options["SeverityNr"] = (int)severity;
                }

                if (formatMessage)
                {
                    // The message is a composite format string filled from args; a placeholder
                    // index beyond the length of args throws FormatException.
                    options["Message"] = string.Format(message, args);
                }



                var line = TextUtil.FillTemplate(lineTemplate, options, EscapeType.None);
                // The file is opened and closed for every line, and the lock keeps lines from
                // concurrent callers whole.
                File.AppendAllText(filename, line);
            }
        }

    }
}
