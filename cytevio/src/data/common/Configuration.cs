/*
 * Loads and saves application settings as an IData. A JSON file in a given folder, or next to the
 * entry assembly, is read with JsonFormatter. When that file is absent, the settings come from the
 * process's appSettings or, for a named .exe.config file, from that file's appSettings XML. Update
 * writes an IData back as JSON to the same path Load resolves for the same arguments. The static
 * factory is shared by both methods and supplies every IData they build.
 */
using Newtonsoft.Json;
using cytevio.interfaces;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml;

namespace cytevio.data.common
{
    public class ConfigCodeAttribute : Attribute
    {
        public readonly string Code;

        public ConfigCodeAttribute(string code)
        {
            Code = code;
        }
    }

    public class AppConfig
    {
        static IConfigurationFactory factory = new ConfigurationFactory();
        public static IData Load(string folder = null, string configName = "config.json")
        {
            var file = GetFileName(folder, configName);
            // The check is case-insensitive, so "App.EXE.CONFIG" also takes the XML path even when
            // the file exists.
            var isExeConfig = (file != null && file.ToLower().EndsWith(".exe.config"));
            // Only a call with both arguments left at their defaults falls back to
            // ConfigurationSettings.AppSettings; passing a folder with "config.json" does not.
            var isFromAssembly = (folder == null && configName == "config.json");
            if (!File.Exists(file) || isExeConfig)
            {
                if (isFromAssembly)
                {
                    var apps = ConfigurationSettings.AppSettings;
                    if (apps != null)
                    {
                        var data = factory.Create();
                        foreach (string key in apps.AllKeys)
                        {
                            data[key] = apps[key];
                        }
                        return data;
                    }
                }
                else if (isExeConfig)
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    // Uses the first appSettings element anywhere in the document; if there is
                    // none, control falls through to factory.CreateData below.
                    var nodes = doc.SelectSingleNode("//appSettings")?.ChildNodes;
                    if (nodes != null)
                    {
                        var data = factory.Create();
                        foreach (var item in nodes)
                        {
                            if(item is XmlElement e){
                                var key = e.GetAttribute("key");
                                var value = e.GetAttribute("value");
                                // Only add elements are settings; clear and remove are skipped.
                                if(e.Name == "add")
                                    data[key] = value;
                            }
                        }
                        return data;
                    }
                }



                // Reached when no fallback produced settings, for example a missing
                // "settings.json" in a given folder; this uses CreateData rather than the Create
                // used by the fallbacks.
                return factory.CreateData();
            }
            var fmt = new JsonFormatter(factory);
            return (IData)fmt.Deserialize(File.ReadAllText(file), typeof(IData), false);
        }

        public static IData Update(IData cfg, string folder = null, string configName = "config.json")
        {
            var file = GetFileName(folder, configName);

            var fmt = new JsonFormatter(factory);

            var ret = fmt.Serialize(cfg, true, false, false, true);

            // The whole file is overwritten, and the same cfg instance is returned.
            File.WriteAllText(file, ret);

            return cfg;
        }

        static string GetFileName(string folder, string configName)
        {
            if (folder == null)
            {
                // With no folder, the entry assembly's directory is used, so Load and Update
                // resolve the same path for the same arguments.
                folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }
            return Path.Combine(folder, configName);
        }
    }
}
