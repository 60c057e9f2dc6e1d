/*
 * Holds named values in a dictionary that ignores key case, with a list keeping each key's first
 * spelling in insertion order; the indexer and Remove keep the two in step. Typed getters pass
 * stored values through Convert, which turns strings, numbers and enums into the requested type
 * and builds child objects through the factory. Data and List store a child they had to create, so
 * later calls return the same instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using cytevio.interfaces;

namespace cytevio.data.common
{
    /// <summary>
    /// The IData of ConfigurationFactory: keys matched case-insensitively, kept in insertion order.
    /// </summary>
    public class DataObject : IData
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> keys = new List<string>();
        private readonly IConfigurationFactory factory;

        public DataObject(IConfigurationFactory factory)
        {
            this.factory = factory;
        }

        public object this[string key]
        {
            get
            {
                values.TryGetValue(key, out var v);
                return v;
            }
            set
            {
                // A key already present under another case keeps its first spelling: setting
                // "Name" after "name" changes the value, but Keys still lists "name".
                if (!values.ContainsKey(key))
                    keys.Add(key);
                values[key] = value;
            }
        }

        public IEnumerable<string> Keys => keys.ToArray();

        public IData Set(string key, object value)
        {
            this[key] = value;
            return this;
        }

        public string Str(string key) => Get<string>(key);

        public int Int(string key) => Get<int>(key);

        public bool Bool(string key) => Get<bool>(key);

        /// <summary>
        /// A missing key, or one whose value is not IData, is given a new factory object, which the
        /// lambda passed to With stores under that key.
        /// </summary>
        public IData Data(string key) => GetData(key) ?? factory.Create().With(d => this[key] = d);

        public IData GetData(string key) => this[key] as IData;

        public IList<IData> List(string key)
        {
            // Any other IEnumerable<IData> is copied into a List and written back, and a value
            // that is neither (a string, say) is replaced by an empty list, so the result is
            // always a stored, editable list.
            if (this[key] is IList<IData> list)
                return list;
            list = (this[key] as IEnumerable<IData>)?.ToList() ?? new List<IData>();
            this[key] = list;
            return list;
        }

        public T Get<T>(string key) => Get(key, default(T));

        public T Get<T>(string key, T defaultValue)
        {
            // Missing and null values give defaultValue; others go through Convert and can throw.
            // For example, a stored 2.5 read with Get<int> reaches Convert.ChangeType and gives 2.
            return Contains(key) && this[key] != null ? (T)Get(typeof(T), key) : defaultValue;
        }

        public object Get(Type type, string key)
        {
            return Convert(this[key], type);
        }

        private object Convert(object value, Type type)
        {
            // Nullable targets are unwrapped, so Get(typeof(int?), key) on a null value returns 0,
            // not null.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string))
                return value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value.ToString();
            if (type == typeof(Guid))
                return Guid.Parse(value.ToString());
            if (type.IsEnum)
                return value is string s ? Enum.Parse(type, s, true) : Enum.ToObject(type, value);
            if (type == typeof(IData))
                return factory.From(value);
            if (value is IConvertible)
                return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            throw new InvalidCastException($"Value of key cannot be converted from {value.GetType()} to {type}");
        }

        public bool Contains(string key) => values.ContainsKey(key);

        public bool Remove(string key)
        {
            var found = values.Remove(key);
            if (found)
                keys.RemoveAt(keys.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)));
            return found;
        }

        public void GetMeta(out string meta) => meta = Str("__meta");

        public void GetOptions(out bool functions, out bool quoted)
        {
            functions = Get("__functions", false);
            quoted = Get("__quoted", false);
        }

        public IData Assign(object source, bool skipNulls = true)
        {
            if (source is IData data)
            {
                foreach (var key in data.Keys)
                    if (!skipNulls || data[key] != null)
                        this[key] = data[key];
                return this;
            }
            if (source == null)
                return this;
            // Readable, non-indexed public properties are copied first, then public fields;
            // because keys ignore case, a field whose name differs from a property only in case
            // overwrites it. With skipNulls, null members leave existing values untouched.
            var type = source.GetType();
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
                AssignMember(p.Name, p.GetValue(source), skipNulls);
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                AssignMember(f.Name, f.GetValue(source), skipNulls);
            return this;
        }

        private void AssignMember(string name, object value, bool skipNulls)
        {
            if (!skipNulls || value != null)
                this[name] = value;
        }

        public IEnumerator<IData> GetEnumerator() => keys.Select(k => values[k]).OfType<IData>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
