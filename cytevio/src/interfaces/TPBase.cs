/*
 * Provides the base for trace-point catalog classes and the TraceItem entries they hold. A derived
 * class maps codes to TraceItem objects in TPCode2TraceItems and fills Categories in
 * GetCategories. The Ex helpers build items, fatal by default, that use ExceptionFormat or a given
 * format. TraceItem's TPCode and Key can each be assigned once away from their unset value, after
 * which further assignments throw.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace cytevio.interfaces
{
    public abstract class TPBase
    {
        #region Fields
        public bool IsCreated;
        public bool Parsed;

        public Dictionary<uint, TraceItem> TPCode2TraceItems = new Dictionary<uint, TraceItem>();
        public List<TPCat> Categories = new List<TPCat>();
        #endregion

        #region Constructors
        protected TPBase()
        {
            if (IsCreated)
            {
                throw new ApplicationException("Already created instance of this TP class");
            }
            IsCreated = true;
        }
        #endregion

        #region Methods
        protected static TraceItem Ex(int id, TraceSeverity severity = TraceSeverity.Fatal)
        {
            return new TraceItem(id, severity, ExceptionFormat);
        }
        protected static TraceItem Ex(int id, string format)
        {
            return new TraceItem(id, TraceSeverity.Fatal, format);
        }

        public abstract void GetCategories();

        /// <summary>
        /// Static and writable, so a change affects every later Ex call that uses the default
        /// format.
        /// </summary>
        public static string ExceptionFormat = "Exception: {0}";

        public abstract int DefaultBlockID { get; }

        #endregion
    }
    public class TraceItem
    {

        #region fields
        private uint tpCode;
        private string key;

        public int BlockID;
        public int ID;

        public string Message;
        public TraceSeverity Severity;
        public bool CheckArgAvailCount = true;
        public bool Enabled = true;
        public string[] MessageParameterNames;
        #endregion

        #region constructors
        public TraceItem()
        { }

        /// <summary>
        /// Chains to the four-argument constructor and then sets the parameter names and the
        /// count-check flag; here the message comes before the severity, unlike the chained
        /// constructor.
        /// </summary>
        public TraceItem(int blockID, int id, string message, TraceSeverity severity, string[] names, bool CheckArgAvailCount = true) : this(blockID, id, severity, message)
        {
            this.MessageParameterNames = names;
            this.CheckArgAvailCount = CheckArgAvailCount;
        }

        /// <summary>
        /// Same as the constructor above, with BlockID fixed at 0.
        /// </summary>
        public TraceItem(int id, TraceSeverity severity, string message, string[] names, bool CheckArgAvailCount = true) : this(0, id, severity, message)
        {
            this.MessageParameterNames = names;
            this.CheckArgAvailCount = CheckArgAvailCount;
        }

        public TraceItem(int blockID, int id, TraceSeverity severity, string message)
        {
            this.BlockID = blockID;
            ID = id;
            Message = message;
            Severity = severity;
        }

        /// <summary>
        /// BlockID is 0 here as well; TPCode and Key stay unset for their one-time assignment.
        /// </summary>
        public TraceItem(int id, TraceSeverity severity, string message) : this(0, id, severity, message)
        { }
        #endregion

        #region properties
        public uint TPCode
        {
            get
            {
                return tpCode;
            }
            set
            {
                // Zero means unset, so assigning 0 keeps it open, while a first nonzero value
                // locks it; setting 5 and then 7 throws.
                if (tpCode != 0)
                {
                    throw new Exception(string.Format("{0} can only be set during initialization", nameof(TPCode)));
                }

                tpCode = value;
            }
        }

        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                // Null means unset, so an empty string counts as set and locks the key.
                if (key != null)
                {
                    throw new Exception(string.Format("{0} can only be set during initialization", nameof(Key)));
                }

                key = value;
            }
        }

        #endregion
    }
}
