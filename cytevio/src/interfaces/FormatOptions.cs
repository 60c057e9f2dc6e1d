/*
 * Holds option sets. FromOptions configures object conversion and carries a hook that by default
 * accepts every value unchanged. FormatterOptions configures serialization, and its Code method
 * packs the five flags into one bit mask.
 */
using System;
using System.Collections.Generic;

namespace cytevio.interfaces
{
    public class FromOptions
    {        
        public bool SkipPropExceptions { get; set; }
        public IEqualityComparer<object> Comparer { get; set; }

        public Func<object, string, (bool, object)> AllowProcess { get; set; } = (x, p) => (true, x);
    }

    /// <summary>
    /// Options used in serialization process
    /// </summary>
    public class FormatterOptions
    {
        public bool Indented;
        public bool IncludeNulls;
        public bool WriteEmptyStringAsNull;
        public bool UseCamelCase = true;
        public bool SkipEmptyObjects;

        /// <summary>
        /// Each flag takes its own bit, so the defaults give 8 and all flags set give 31; equal
        /// codes mean equal flag settings.
        /// </summary>
        public int Code() {
            var val = 0;
            if (Indented)
                val += 1;
            if (IncludeNulls)
                val += 2;
            if(WriteEmptyStringAsNull)
                val += 4;
            if(UseCamelCase)
                val += 8;
            if (SkipEmptyObjects)
                val += 16;
            return val;
        }
    }
}
