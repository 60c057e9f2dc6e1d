using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace cytevio.interfaces
{
    /// <summary>
    /// Class that represents a filed definition that can be used to configure connections, csv parsers, etc.
    /// </summary>
    public class FieldDef
    {
        /// <summary>
        /// Subdefinition names
        /// </summary>
        public readonly List<FieldDef> SubDefs;

        /// <summary>
        /// Field name with canonical notation, like path.name
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// System type associated to each field
        /// </summary>
        public readonly Type Type;

        /// <summary>
        /// Field length
        /// </summary>
        public readonly int Length;

        /// <summary>
        /// Whether the field value can be null or not
        /// </summary>
        public readonly bool AllowNull;

        /// <summary>
        /// Constructor with field name and string type (length -1)
        /// </summary>
        /// <param name="name"></param>
        public FieldDef(string name) : this(name, typeof(string), true, -1) { }

        /// <summary>
        /// Constructor with field name and subdefinitions
        /// </summary>
        /// <param name="name"></param>
        /// <param name="subDefs"></param>
        public FieldDef(string name, List<FieldDef> subDefs) : this(name, null, true, -1)
                => SubDefs = subDefs;

        /// <summary>
        /// Constructor with field name and type
        /// </summary>
        /// <param name="name"></param>
        public FieldDef(string name, Type type) : this(name, type, true, -1) { }

        /// <summary>
        /// Constructor with field name and type
        /// </summary>
        /// <param name="name"></param>
        public FieldDef(string name, Type type, int length) : this(name, type, true, length) { }
        
        /// <summary>
        /// Json Serializable constructor
        /// </summary>
        /// <param name="name"></param>
        [JsonConstructor]
        public FieldDef(string name, string type, bool allowNull, List<FieldDef> subDefs, int length = -1) : this(name, Type.GetType("System." + type), allowNull, length)
                => SubDefs = subDefs;

        /// <summary>
        /// Constructor with field name, type, nullability and length
        /// </summary>
        /// <param name="name"></param>
        public FieldDef(string name, Type type, bool allowNull, int length = -1)
        {
            // Name is stored as given, with no canonical path conversion, so callers must pass
            // names already in path form.
            Name = name;
            // A null type (the sub-definition constructor, or an unknown JSON type name) leaves
            // Type null, which marks the field as a container of SubDefs.
            if (type != null)
                Type = type.IsEnum ? typeof(string) : type;
            // A length of -1 is the default from the shorter constructors and stands for no
            // declared length.
            Length = length;
            AllowNull = allowNull;
        }
    }
}
