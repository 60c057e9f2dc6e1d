/*
 * Infers FieldDef lists from IData instances rather than from CLR types. ScanObject walks one
 * object's keys, flattening nested IData into '#'-joined names and turning collections into
 * sub-definitions. ScanArray scans many objects and merges their results through MergeDefs.
 * Merging lets a later object refine an earlier guess, such as replacing a field seen only as
 * null, and so typed string, with a concrete type.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using cytevio.interfaces;

namespace cytevio.data.meta
{
    public class Scanner
    {
        public List<FieldDef> ScanArray(IList<IData> list)
        {
            var result = new List<FieldDef>();
            foreach (var item in list)
            {
                var fields = ScanObject(item);
                MergeDefs(result, fields);
            }

            // Names with '#' come from flattened nested objects, e.g. "a#b#c"; entries named "a"
            // or "a#b" can exist when another item held null or a scalar there, and they are
            // removed so only the flattened fields remain.
            var nested = result.Where(x => x.Name.Contains("#"));

            // A set, so a base entry matched by several nested names is removed once.
            var alter = new HashSet<FieldDef>();
            foreach (var item in nested)
            {
                var p = item.Name.Split('#');
                var baseName = p[0];
                var baseItem = result.FirstOrDefault(x => x.Name == baseName);
                if (baseItem != null)
                    alter.Add(baseItem);
                // For "a#b#c" the parent is "a#b"; with two parts the parent is the base already
                // handled.
                if (p.Length > 2)
                {
                    var parent = item.Name.Substring(0, item.Name.LastIndexOf('#'));
                    var parentItem = result.FirstOrDefault(x => x.Name == parent);
                    if (parentItem != null)
                        alter.Add(parentItem);

                }
            }
            cytevio.data.common.Helper.ForEach(alter, x => result.Remove(x));

            return result;
        }

        void MergeDefs(List<FieldDef> target, List<FieldDef> source)
        {
            foreach (var def in source)
            {
                // Matching is by name only, and the first match in target decides.
                var used = target.FirstOrDefault(x => x.Name == def.Name);
                if (used == null)
                {
                    target.Add(def);
                }
                else if (used.SubDefs != null && def.SubDefs != null)
                {
                    MergeDefs(used.SubDefs, def.SubDefs);
                }
                else if (def.Type != typeof(string) && used.Type == typeof(string))
                {
                    target.Remove(used);
                    target.Add(def);
                }
                else if (def.Type == null && def.SubDefs != null && used.Type != null)
                {
                    // Type is null only for sub-definition fields, so a list seen after a scalar
                    // guess replaces that guess.
                    target.Remove(used);
                    target.Add(def);
                }
            }
        }

        public List<FieldDef> ScanObject(IData obj, string prefix = null)
        {
            var defs = new List<FieldDef>();
            bool useId = false;
            foreach (var key in obj.Keys)
            {
                var path = (prefix != null) ? $"{prefix}#{key}" : key;
                var value = obj[key];
                // Null values become nullable string fields, a guess MergeDefs may later replace.
                if (value == null)
                    defs.Add(new FieldDef(path));
                else if (value is IData data)
                {
                    defs.AddRange(ScanObject(data, path));
                }
                else if (value is IEnumerable<IData> items)
                {
                    var lst = new List<FieldDef>();
                    lst.Add(new FieldDef("__parentId", typeof(string)));
                    useId = true;
                    foreach (var eitem in items)
                    {

                        // Items are scanned without a prefix and merged, so the sub-list is the
                        // union of every item's keys.
                        var nList = ScanObject(eitem);
                        MergeDefs(lst, nList);
                    }

                    defs.Add(new FieldDef(path, lst));

               }
                else if (value is IEnumerable && !(value is string))
                {
                    // Any other non-string collection is treated as a list of scalars stored under
                    // "#item"; its element types are not inspected.
                    var lst = new List<FieldDef>()
                        {
                            new FieldDef("__parentId", typeof(string)),
                            new FieldDef("#item")
                        };
                    defs.Add(new FieldDef(path, lst));
                    useId = true;
                }
                else
                {
                    // The type comes from the runtime value, and FieldDef turns enum types into
                    // string.
                    defs.Add(new FieldDef(path, value.GetType()));
                }
            }

            // __id is added only when a sub-list was produced, so its __parentId has a key to
            // refer to.
            if (useId)
            {
                defs.Add(new FieldDef("__id", typeof(string)));
            }

            return defs;
        }
    }
}
