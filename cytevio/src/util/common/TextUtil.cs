/*
 * String helpers: escaping for XML text or SQL string literals, filling $(Key) placeholders in a
 * template from an IData or any object, appending a suffix when it is missing, and joining
 * strings. The object overload of FillTemplate converts its argument to IData through a shared
 * ConfigurationFactory, then uses the IData overload.
 */
using cytevio.data.common;
using cytevio.interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace cytevio.util.common
{
    public static class TextUtil
    {
        static ConfigurationFactory factory = new ConfigurationFactory();

        /// <summary>
        /// Time parts are separated by dots, not colons; the ms variants add 3 to 6 fractional
        /// digits.
        /// </summary>
        public const string FormatDT = "yyyy.MM.dd HH.mm.ss";
        public const string FormatDTms3 = "yyyy.MM.dd HH.mm.ss.fff";
        public const string FormatDTms4 = "yyyy.MM.dd HH.mm.ss.ffff";
        public const string FormatDTms5 = "yyyy.MM.dd HH.mm.ss.fffff";
        public const string FormatDTms6 = "yyyy.MM.dd HH.mm.ss.ffffff";

        public static string Escape(this string val, EscapeType type)
        {
            switch (type)
            {
                case EscapeType.None:
                    return val;
                case EscapeType.Xml:
                    return SecurityElement.Escape(val);
                case EscapeType.Sql:
                    // Doubles single quotes, so it's becomes it''s; a null value stays null.
                    return val?.Replace("'", "''");
                default:
                    throw new NotImplementedException(string.Format("Escape type {0} is not implemented", type));
            }
        }
        
        public static string FillTemplate(string template, object values, EscapeType escapeType = EscapeType.None)
        {
            var iData = factory.Create().Assign(values, false);
            return FillTemplate(template, iData, escapeType);
        }

        /// <summary>
        /// Each key's $(Key) text is replaced by the value's ToString, escaped as chosen; the
        /// template itself is not escaped. Keys are handled in turn, so a value holding another
        /// key's placeholder can be filled by a later key. Placeholders with no matching key stay
        /// as written.
        /// </summary>
        public static string FillTemplate(string template, IData values, EscapeType escapeType = EscapeType.None)
        {
            foreach (var key in values.Keys)
            {
                var val = values[key].ToString();

                switch (escapeType)
                {
                    case EscapeType.None:
                        break;
                    case EscapeType.Xml:
                        val = SecurityElement.Escape(val);
                        break;
                    case EscapeType.Sql:
                        val = val.Replace("'", "''");
                        break;
                    default:
                        throw new NotImplementedException(string.Format("Escape type {0} is not implemented", escapeType));

                }

                template = template.Replace(string.Format("$({0})", key), val);
            }
            return template;
        }

        public static string Trail(this string input, string trailString)
        {
            if (input == null) return null;
            // An empty trailString always counts as present, since every string ends with it.
            if (input.EndsWith(trailString)) return input;

            return input + trailString;
        }

        public static string Trail(this string input, char trailChar)
        {
            if (input == null) return null;
            // An empty input gets the character appended.
            if (input.Length > 0 && input[input.Length - 1] == trailChar) return input;

            return input + trailChar;
        }

        public static string Unsplit(this IEnumerable<string> strings, char sep)
        {
            return string.Join(sep.ToString(), strings);
        }
    }
}
