/*
 * Turns objects into JSON text and back with Newtonsoft.Json. Serializing builds settings from
 * FormatterOptions and adds a private converter that writes every string, IData and IConfiguration
 * itself, so the empty-string, script and empty-object rules apply at any depth. Deserializing
 * parses into a JToken, then either maps it to IData, lists and plain values through the factory
 * or hands it to Newtonsoft for a concrete type. Parse failures give null unless the caller asks
 * to throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using cytevio.interfaces;

namespace cytevio.data.common
{
    /// <summary>
    /// JSON on Newtonsoft.Json: IData is written as an object with its keys as they are, an
    /// IConfiguration as its Root.
    /// </summary>
    public class JsonFormatter : IFormatter
    {
        private readonly IConfigurationFactory factory;

        public JsonFormatter(IConfigurationFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public string Serialize(object obj, FormatterOptions options)
        {
            // A null options object means the defaults, and script output stays off on this path.
            return Serialize(obj, options ?? new FormatterOptions(), false);
        }

        /// <summary>With functions, string values starting with "function" are written as raw script</summary>
        public string Serialize(object obj, bool indent = false, bool functions = false, bool includeNulls = false, bool useCamelCase = true)
        {
            return Serialize(obj, new FormatterOptions { Indented = indent, IncludeNulls = includeNulls, UseCamelCase = useCamelCase }, functions);
        }

        private string Serialize(object obj, FormatterOptions options, bool functions)
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = options.Indented ? Formatting.Indented : Formatting.None,
                NullValueHandling = options.IncludeNulls ? NullValueHandling.Include : NullValueHandling.Ignore,
                ContractResolver = options.UseCamelCase ? new CamelCasePropertyNamesContractResolver() : new DefaultContractResolver(),
                Converters = { new DataConverter(options, functions) }
            };
            return JsonConvert.SerializeObject(obj, settings);
        }

        public object Deserialize(string text, Type type, bool throwOnError)
        {
            try
            {
                // Blank text is raised as a JSON error, so it follows the same throwOnError rule
                // as malformed text.
                if (string.IsNullOrWhiteSpace(text))
                    throw new JsonReaderException("No JSON text");
                var token = JToken.Parse(text);
                if (type == null || type == typeof(IData) || type == typeof(object))
                    return ToObject(token);
                return token.ToObject(type);
            }
            catch (JsonException)
            {
                if (throwOnError)
                    throw;
                return null;
            }
        }

        /// <summary>Objects become IData, arrays of objects IEnumerable{IData}, arrays of scalars a plain list</summary>
        private object ToObject(JToken token)
        {
            switch (token)
            {
                case JObject o:
                    var data = factory.Create();
                    foreach (var p in o.Properties())
                        data[p.Name] = ToObject(p.Value);
                    return data;
                case JArray a:
                    // An empty array passes All and so becomes an empty List<IData>.
                    if (a.All(x => x is JObject))
                        return a.Select(x => (IData)ToObject(x)).ToList();
                    return a.Select(ToObject).ToList();
                case JValue v:
                    return v.Value;
                default:
                    return null;
            }
        }

        private class DataConverter : JsonConverter
        {
            private readonly FormatterOptions options;
            private readonly bool functions;

            public DataConverter(FormatterOptions options, bool functions)
            {
                this.options = options;
                this.functions = functions;
            }

            public override bool CanRead => false;

            public override bool CanConvert(Type objectType)
            {
                // Plain strings are claimed too, so the empty-string and script rules reach
                // properties of ordinary objects, not only IData values.
                return typeof(IData).IsAssignableFrom(objectType) || typeof(IConfiguration).IsAssignableFrom(objectType) || objectType == typeof(string);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                switch (value)
                {
                    case IConfiguration cfg:
                        serializer.Serialize(writer, cfg.Root);
                        break;
                    case string s:
                        // For an ordinary object's property this runs after Newtonsoft's null
                        // check, so an empty string is written as null even when IncludeNulls is
                        // off; only IData values are dropped in that case.
                        if (s.Length == 0 && options.WriteEmptyStringAsNull)
                            writer.WriteNull();
                        else if (functions && s.StartsWith("function"))
                            writer.WriteRawValue(s);
                        else
                            writer.WriteValue(s);
                        break;
                    case IData data:
                        writer.WriteStartObject();
                        // Keys are written as stored; the camel-case resolver renames only CLR
                        // properties, not these names.
                        foreach (var key in data.Keys)
                        {
                            var v = data[key];
                            if (v == null || (v is string s2 && s2.Length == 0 && options.WriteEmptyStringAsNull))
                            {
                                if (!options.IncludeNulls)
                                    continue;
                            }
                            else if (options.SkipEmptyObjects && v is IData d && !d.Keys.Any())
                                continue;
                            writer.WritePropertyName(key);
                            // Nested values go back through the same serializer, so child IData
                            // objects reach this converter with the same options.
                            serializer.Serialize(writer, v);
                        }
                        writer.WriteEndObject();
                        break;
                }
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
