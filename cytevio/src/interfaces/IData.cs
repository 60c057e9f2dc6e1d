using System;
using System.Collections.Generic;

namespace cytevio.interfaces
{
    /// <summary>
    /// A data object: named values, keys matched case-insensitively and kept in insertion order.
    /// Enumerating it yields the values that are themselves IData.
    /// </summary>
    public interface IData : IEnumerable<IData>
    {
        object this[string key] { get; set; }

        IEnumerable<string> Keys { get; }

        IData Set(string key, object value);

        string Str(string key);

        int Int(string key);

        bool Bool(string key);

        /// <summary>The nested data under key, created and stored when absent</summary>
        IData Data(string key);

        /// <summary>The nested data under key, null when absent</summary>
        IData GetData(string key);

        /// <summary>The list under key, created and stored when absent</summary>
        IList<IData> List(string key);

        T Get<T>(string key);

        T Get<T>(string key, T defaultValue);

        object Get(Type type, string key);

        bool Contains(string key);

        bool Remove(string key);

        /// <summary>The request's meta type (key "__meta"), null when absent</summary>
        void GetMeta(out string meta);

        /// <summary>The serialization options a request asks for (keys "__functions" and "__quoted")</summary>
        void GetOptions(out bool functions, out bool quoted);

        /// <summary>Copies another IData's entries, or an object's public properties and fields, in</summary>
        IData Assign(object source, bool skipNulls = true);
    }

    public interface IConfiguration
    {
        IData Root { get; }
    }

    public interface IConfigurationFactory
    {
        IData Create();

        IData CreateData();

        IData Empty { get; }

        IData From(object source);

        IConfiguration CreateConfig(IData root);
    }

    public interface IFormatter
    {
        string Serialize(object obj, FormatterOptions options);

        string Serialize(object obj, bool indent = false, bool functions = false, bool includeNulls = false, bool useCamelCase = true);

        /// <summary>
        /// A null type or typeof(IData) gives IData; invalid or empty text gives null unless throwOnError.
        /// </summary>
        object Deserialize(string text, Type type, bool throwOnError);
    }
}
