/*
 * Builds a flat FieldDef schema from a CLR type by reflection. Simple properties become typed
 * fields, and nested objects are flattened into '#'-joined names. List, array and
 * string-collection properties become fields with their own sub-definition lists, linked by
 * __parentId and __id. DiscoverMeta starts the recursion with an empty dictionary that
 * DiscoverMetaInternal uses to track the types on the current path. The IsSimpleType and
 * IsEnumerable helpers decide which branch each property takes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using cytevio.interfaces;
using System.Reflection;
using System.Collections;
using MoreLinq;

namespace cytevio.data.meta
{

    public static class DiscoveryHelper
    {


        public static List<FieldDef> DiscoverMeta(this Type type, Func<string, Type, bool> filter = null)
        {
            // The dictionary holds the types being discovered on the current path, so a type that
            // refers back to one of them is not expanded again.
            var dic = new Dictionary<Type, List<FieldDef>>();
            return DiscoverMetaInternal(type, filter, dic);
        }

        public static bool IsEnumerable(this object obj)
        {
            // Strings are excluded because they enumerate chars; the Type overload below has no
            // such exclusion, so typeof(string).IsEnumerable() is true.
            return obj != null && !(obj is string) && IsEnumerableOf<object>(obj.GetType());
        }
        public static bool IsEnumerableOf<T>(this object obj)
        {
            return obj != null && IsEnumerableOf<T>(obj.GetType());
        }
        public static bool IsEnumerable(this Type type)
        {
            return IsEnumerableOf<object>(type);
        }
        public static bool IsEnumerableOf<T>(this Type type)
        {

            // For object, the non-generic IEnumerable test also accepts collections of value types
            // such as List<int>, which IEnumerable<object> rejects because variance does not apply
            // to value types.
            if (typeof(T) == typeof(object))
                return typeof(IEnumerable<object>).IsAssignableFrom(type) || typeof(IEnumerable).IsAssignableFrom(type);
            return typeof(IEnumerable<T>).IsAssignableFrom(type);
        }
        public static bool IsSimpleType(this object obj)
        {
            return obj == null || obj.GetType().IsSimpleType();
        }

        /// <summary>
        /// Matching is by FullName, so a Nullable&lt;int&gt; is not simple; DiscoverMetaInternal
        /// unwraps Nullable before calling this.
        /// </summary>
        public static bool IsSimpleType(this Type type)
        {
             
            if(type == null)
                throw new ArgumentNullException(nameof(type));

            switch (type.FullName)
            {
                case "System.Boolean":
                case "System.Byte":
                case "System.SByte":
                case "System.Int16":
                case "System.UInt16":
                case "System.Int32":
                case "System.UInt32":
                case "System.Int64":
                case "System.UInt64":
                case "System.Single":
                case "System.Double":
                case "System.Decimal":
                case "System.Char":
                case "System.String":
                case "System.DateTime":
                case "System.IntPtr":
                case "System.UIntPtr":
                case "System.Guid":
                case "System.Type":
                    return true;
                default:
                    if (type.IsEnum)
                        return true;
                    // Catches runtime subclasses of Type, such as RuntimeType, whose FullName is
                    // not System.Type.
                    if (typeof(Type).IsAssignableFrom(type))
                        return true;
                    return false;
            }
        }



        static List<FieldDef> DiscoverMetaInternal(this Type type, Func<string, Type, bool> filter,
                Dictionary<Type, List<FieldDef>> discovered, bool includeParent = false, string prefix = null)
        {
            var lst = new List<FieldDef>();
            // Element lists of collections start with __parentId; it is added before the cycle
            // check, so a recursive element type still yields a list holding just that field.
            if (includeParent)
                lst.Add(new FieldDef("__parentId", typeof(string)));
            if (discovered.ContainsKey(type))
                return lst;
            discovered.Add(type, lst);

            bool useId = false;
            // DistinctBy keeps the first property of each name, which matters when a derived type
            // hides a base property with new.
            foreach (var prop in type.GetProperties().DistinctBy(p => p.Name))
            {
                var pname = prop.Name;
                var pstring = (prefix != null) ? $"{prefix}#{pname}" : pname;
                var ptype = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                // The filter sees the full prefixed name, e.g. "Address#City", and the unwrapped
                // type; rejecting a complex property drops its whole subtree.
                if((filter != null) && !filter(pstring, ptype))
                    continue;
                // String is tested as simple before the enumerable branch, so a string property
                // never becomes a collection.
                if (IsSimpleType(ptype))
                {
                    lst.Add(new FieldDef(pstring, ptype));
                    continue;
                }
                else if (IsEnumerable(ptype))
                {
                    List<FieldDef> subLst = null;
                    if (IsEnumerableOf<string>(ptype))
                    {
                        subLst = new List<FieldDef>()
                        {
                            new FieldDef("__parentId", typeof(string)),
                            new FieldDef("#item")
                        };
                    }
                    else if (ptype.IsGenericType)
                    {
                        // Only List<T> is handled among generic collections; other generic
                        // enumerables leave subLst null and reach the exception below.
                        if (ptype.GetGenericTypeDefinition() == typeof(List<>))
                        {
                            // Element definitions are discovered without a prefix, so their names
                            // are relative to the sub-list.
                            subLst = DiscoverMetaInternal(ptype.GetGenericArguments()[0], filter, discovered, true);
                        }
                    }
                    else if (ptype.IsArray)
                    {
                        subLst = DiscoverMetaInternal(ptype.GetElementType(), filter, discovered, true);
                    }
                    if (subLst == null)
                        throw new ApplicationException("Unsupported type " + ptype.FullName);
                    lst.Add(new FieldDef(pstring, subLst));
                    useId = true;
                }
                else
                {
                    // Prefix chains grow, so A.B.C gives "A#B#C". A self-referencing type stops at
                    // the type's second visit.
                    lst.AddRange(DiscoverMetaInternal(ptype, filter, discovered, false, pstring));
                    continue;
                }
            }
            // __id is added only when a property produced a sub-list, giving the children's
            // __parentId a key to refer to.
            if (useId)
            {
                lst.Add(new FieldDef("__id", typeof(string)));
            }
            // Flattened nested fields can collide with names already in the list; the first entry
            // of each name is kept.
            lst = lst.DistinctBy(x => x.Name).ToList();
            // Removing the type lets it be expanded again on a sibling branch; only a type already
            // on the current path is cut off.
            discovered.Remove(type);
            return lst;
        }
    }
}
