/*
 * Resolves the trace points declared as public static TraceItem fields on a TPBase subclass and
 * dispatches trace calls. TracerBase.ParseTP gives each item its key, block and 30-bit code,
 * applies the disable lists from config.json and registers the item in tp.TPCode2TraceItems,
 * optionally recording a matrix line. Tracer forwards enabled items to an ITraceProcessor, while
 * NullTracer only tracks severity.
 */
using cytevio.data.common;
using cytevio.interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace cytevio.tracing
{

    public class TracerBase
    {
        /// <summary>
        /// Null unless a subclass sets it before ParseTP; when set, ParseTP appends one
        /// tab-separated line per trace item.
        /// </summary>
        protected List<string> matrixLines;

        /// <summary>
        /// The block ID fills bits 10 to 29 and the item ID bits 0 to 9, leaving the top two bits
        /// zero. Example: block 3 and id 5 give 3 &lt;&lt; 10 | 5 = 3077.
        /// </summary>
        internal uint BuildTPCode(byte reserved, int blockID, int id)
        {
            if (reserved != 0) throw new ArgumentOutOfRangeException("First 2 bits are reserved for future use");
            if (blockID < 1 || blockID > 0xFFFFF) throw new ArgumentOutOfRangeException(string.Format("BlockID value {0} invalid, range for BlockID is 1-0xFFFFF (1048575)", blockID));
            if (id < 1 || id > 0x3FF) throw new ArgumentOutOfRangeException(string.Format("ID value {0} invalid, range for BlockID is 1-0x3FF (1023)", id));

            return (uint)blockID << 10 | (uint)id;
        }
        public void ParseTP(TPBase tp)
        {
            if (tp == null) throw new ArgumentNullException("tp");
            // Parsed is set before any check below, so each TPBase is parsed once, even if this
            // call later throws.
            if (tp.Parsed) return;

            tp.Parsed = true;

            var conf = AppConfig.Load(null, "config.json");
            var enable = conf.Bool("TraceEnabled");

            var disabledids = new HashSet<uint>();
            var disabledNames = new HashSet<string>();
            // Comma-separated entries that parse as unsigned numbers disable items by TP code, and
            // all other entries disable by field name. For example, "3077,Net_Open" disables code
            // 3077 and the field Net_Open.
            foreach (var item in (conf.Str("TraceDisabledItems") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                uint val = 0;
                if (uint.TryParse(item, out val))
                {
                    disabledids.Add(val);
                }
                else
                {
                    disabledNames.Add(item);
                }
            }





            var tpType = tp.GetType();
            var blockID = tp.DefaultBlockID;
            tp.Categories.Clear();
            tp.GetCategories();

            var cats = tp.Categories;
            var cat2prefix = new Dictionary<string, TPCat>();
            foreach (var item in cats)
            {
                // Dictionary.Add throws ArgumentException if two categories share a prefix.
                cat2prefix.Add(item.Prefix, item);
            }



            var members = tpType.GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            var check = new HashSet<uint>();

            foreach (var info in members)
            {
                var fi = info as System.Reflection.FieldInfo;
                if (fi != null)
                {
                    var item = fi.GetValue(null) as TraceItem;
                    if (item != null)
                    {

                        if (item.Message == null) item.Message = "";
                        if (item.CheckArgAvailCount)
                        {
                            if (item.MessageParameterNames != null)
                            {
                                // The parameter name at position i needs a {i} placeholder in the
                                // message. Two names with the message "x {0}" fail at i = 1.
                                var realCount = item.MessageParameterNames.Length;
                                for (int i = 0; i < realCount; i++)
                                {
                                    // Each name needs its placeholder, such as "{1}", "{1,5}" or "{1:N}".
                                    if (!System.Text.RegularExpressions.Regex.IsMatch(item.Message, "\\{" + i + "[,:}]")) throw new ArgumentOutOfRangeException($"MessageParameterNames has too many items for message format");
                                }
                            }
                        }

                        // A BlockID of zero takes the trace point's DefaultBlockID.
                        if(item.BlockID==0) item.BlockID = blockID;

                        var parts = fi.Name.Split(new char[] { '_' });
                        var key = parts[0];

                        // The category is the part before the first underscore when that part is a
                        // known prefix. Otherwise any prefix that the name starts with, followed
                        // by an underscore, is used, so the prefix Db_Io matches the field
                        // Db_Io_Open. A name that matches no prefix throws.
                        if (parts.Length < 2 || !cat2prefix.ContainsKey(parts[0]))
                        {
                            var cat = cat2prefix.FirstOrDefault(x => fi.Name.StartsWith(x.Key + "_"));
                            if(cat.Key==null) throw new ApplicationException(string.Format("Invalid Fieldname {0}: it must be prefixed with one of the category prefixes", fi.Name));
                            key = cat.Key;
                        }





                        
                        item.Key = fi.Name;
                        
                        item.TPCode = BuildTPCode(0, item.BlockID, item.ID);
                        // Codes must be unique within one trace point, since they key
                        // TPCode2TraceItems.
                        if (check.Contains(item.TPCode)) throw new ApplicationException("Combination of BlockID/ID must be unique");
                        check.Add(item.TPCode);


                        if(disabledids.Contains(item.TPCode) || disabledNames.Contains(item.Key))
                        {
                            item.Enabled = false;
                        }

                        tp.TPCode2TraceItems[item.TPCode] = item;

                        // Columns match the header written by TraceMatrixGen: code, field name,
                        // category name, severity as a number, message and comma-joined parameter
                        // names.
                        if (this.matrixLines!=null)
                            this.matrixLines.Add(
                                $"{item.TPCode}\t{item.Key}\t{cat2prefix[key].Name}\t{(int)item.Severity}\t{item.Message}\t{(item.MessageParameterNames!=null?string.Join(",",item.MessageParameterNames):string.Empty)}"
                                );

                    }
                }
            }
        }
    }
    public class Tracer : TracerBase, ITracer
    {
        private ITraceProcessor processor;
        /// <summary>
        /// A null tp throws ArgumentNullException from ParseTP after the processor has been stored.
        /// </summary>
        public Tracer(TPBase tp, ITraceProcessor processor)
        {
            if (processor == null) throw new ArgumentNullException("processor");

            this.processor = processor;
            this.ParseTP(tp);
        }

        object sync = new object();
        public TraceSeverity HighestSeverity { get; set; }

        public void Trace(TraceItem item, params object[] args)
        {
            // Exception arguments become their ToString text; when the caller passes an array
            // rather than separate arguments, that array is changed in place.
            for(int i=0;i<args.Length;i++)
            {
                if (args[i] is Exception)
                    args[i] = args[i].ToString();
            }

            lock (sync)
            {
                // HighestSeverity only rises, and it records only Error or above; disabled items
                // still raise it.
                if (item.Severity > HighestSeverity && item.Severity >= TraceSeverity.Error) HighestSeverity = item.Severity;
                if (item.Enabled)
                    processor.Process(DateTime.UtcNow, item.Key, item.TPCode, item.Severity, item.Message, args);
            }
           
        }


        public void Dispose()
        {
        }


    }

    /// <summary>
    /// Tracks severity the same way as Tracer but writes nothing, and its ParseTP does nothing.
    /// </summary>
    public class NullTracer : ITracer
    {
        object sync = new object();
        public TraceSeverity HighestSeverity { get; set; }

        public void ParseTP(TPBase tp)
        {
        }

        public void Trace(TraceItem item, params object[] args)
        {
            lock (sync)
            {
                if (item.Severity > HighestSeverity && item.Severity >= TraceSeverity.Error) HighestSeverity = item.Severity;
            }
        }

        public void Dispose()
        {

        }
    }
}
