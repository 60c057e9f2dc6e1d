/*
 * Builds a sorted, de-duplicated table of the trace points found in the assemblies under a
 * directory. Generate loads each .exe and .dll, finds TPBase subclasses and gets their instance
 * through a static Instance method. It hands that instance to GenTracer, which reuses
 * TracerBase.ParseTP with line collection switched on. The collected lines are written to a file
 * under Trace/Data/Config below the scanned directory.
 */
using cytevio.interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace cytevio.tracing
{
    public class TraceMatrixGen
    {
        public string Generate(string path,bool recursive)
        {
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException();

            var gen = new GenTracer();

            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var exes = Directory.GetFiles(path, "*.exe", option);
            var dlls = Directory.GetFiles(path, "*.dll", option);
            var files = exes.Concat(dlls);

            // A set, so an identical line reached through several files is written only once.
            var set = new HashSet<string>();
            foreach(var file in files)
            {
                // Paths containing .vshost. or an \obj\ folder are skipped.
                if (file.Contains(".vshost.")) continue;
                if (file.Contains("\\obj\\")) continue;

                try
                {
                    var assembly = Assembly.LoadFrom(file);
                    foreach (var type in assembly.GetTypes())   //suche TPBase implementierungen
                    {
                        try
                        {
                            if (type.IsSubclassOf(typeof(TPBase)))
                            {
                                // The Instance method may be public or non-public but must be
                                // static and take no arguments. Load, type and lookup failures
                                // fall into the empty catches below; only errors from parsing are
                                // printed.
                                var tp = type.GetMethod("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null) as TPBase;
                                try
                                {
                                    var res=gen.ParseTPAndGenerateMatrix(tp);
                                    foreach (var item in res)
                                        set.Add(item);
                                }
                                catch(Exception ex)
                                {
                                    Console.WriteLine(file+", "+ type.FullName + "  " + ex.ToString());
                                }

                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            var lines = set.ToList();
            lines.Sort();
            // The Trace/Data/Config folders must already exist, since File.WriteAllText does not
            // create directories.
            var outfile = Path.Combine(path, "Trace", "Data", "Config", "TraceMatrix.csv");

            // Columns are tab-separated despite the .csv name, in the order that ParseTP writes
            // its lines.
            File.WriteAllText(outfile, "ID\tName\tCategory\tLevel\tTemplate\tParamNames\r\n");
            File.AppendAllLines(outfile, lines);

            return "Finished";
        }
    }
    class GenTracer : TracerBase
    {
        /// <summary>
        /// Setting matrixLines before ParseTP makes TracerBase record lines; a TPBase already
        /// marked Parsed yields an empty list.
        /// </summary>
        public List<string>  ParseTPAndGenerateMatrix(TPBase tp)
        {
            this.matrixLines = new List<string>();
            ParseTP(tp);
            return this.matrixLines;
        }
    }
}
