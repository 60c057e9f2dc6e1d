/*
 * Translates between .NET types and SQL Server types in three ways: to column type text for DDL,
 * from a bare SQL type name back to a .NET full type name, and to the SqlDbType enum. The forward
 * mappings fall back to nvarchar for unknown types, but the reverse mapping throws. The round trip
 * is not exact, since SByte and Byte share tinyint, unsigned types are widened, and Char comes
 * back as String.
 */
using System.Data;

namespace cytevio.db.sqlserver
{
    /// <summary>
    /// A class to provide simple mapping between .net types and database types.
    /// </summary>
    /// <description>At present this is tailored to sqlserver which is the only provider I have.</description>
    public class TypeMapping
    {
        /// <summary>
        /// Only the nvarchar/varbinary fallback uses size, where -1 yields "max": string with size
        /// 50 gives "nvarchar(50)", with -1 gives "nvarchar(max)", and with addSize false gives
        /// "nvarchar". Before the switch, any type whose simple Name is "KeyField" returns
        /// nvarchar(4000), whatever its namespace or the size.
        /// </summary>
        public static string DotNetType2SqlType(System.Type type, bool addSize = true, int size = -1)
        {
            // Fix to avoid QxID type generation (144360)
            if (type.Name == "KeyField")
                return ("nvarchar(4000)");

            // Standard types
            switch (type.FullName)                                      // Feld/Spalten Breite...
            {
                case "System.SByte":
                    return ("tinyint");                                 //      1 Byte
                case "System.Byte":
                    return ("tinyint");                                 //      1 Byte
                case "System.Int16":
                    return ("smallint");                                //      2 Bytes
                case "System.Int32":
                    return ("int");                                     //      4 Bytes
                case "System.Int64":
                        return ("bigint");                              //      8 Bytes
                // Each unsigned type maps to a wider signed SQL type: UInt16 goes to int and
                // UInt32 to bigint, while UInt64 also lands on bigint, which has the same 8-byte
                // width.
                case "System.UInt16":
                    return ("int");                                     //      4 bytes
                case "System.UInt32":
                    return ("bigint");                                  //      8 bytes
                case "System.UInt64":
                        return ("bigint");                              //      8 Bytes

                case "System.DateTime":
                       return ("datetime");                             //      8 bytes

                case "System.Boolean":
                       return ("bit");                                  //      1 bit

                // With addSize the result is "nchar(1)", one character, and the size argument is
                // ignored.
                case "System.Char":
                    return ("nchar"                                     //      2 bytes
                                + (addSize ? "(1)" : ""));

                case "System.Double":
                    return ("float");                                   //      8 bytes

                case "System.Single":
                    return ("real");                                    //      4 bytes

                case "System.Decimal":
                    // With addSize the precision is fixed at 38 with scale 10, whatever the size
                    // argument is.
                    return ("decimal"                                   //     17 bytes
                                + (addSize ? "(38,10)" : ""));

                case "System.Guid":
                        return ("uniqueidentifier");                    //     16 bytes

                // Both String and every unlisted type end up here. QxID is tested first and
                // becomes uniqueidentifier; otherwise Byte[] becomes varbinary and everything else
                // becomes nvarchar, so byte[] with size 16 gives "varbinary(16)".
                case "System.String":
                default:
                        if (type == typeof (cytevio.interfaces.QxID))
                            return ("uniqueidentifier");

                        var std = (size==-1 ? "max" : size.ToString());
                        return ((type.FullName == "System.Byte[]" ? "varbinary" : "nvarchar")           //  2 bytes per character
                                    + ( addSize ? string.Format("({0})",std) : ""));
            }
        }

        /// <summary>
        /// The addSize and size parameters are never read. The match is exact and case-sensitive on
        /// a bare name, so "int" works but "INT" or "nvarchar(50)" throws. Both nchar and nvarchar
        /// yield System.String, and both binary and varbinary yield System.Byte[].
        /// </summary>
        public static string SqlType2DotNetType(string type, bool addSize = true, int size = -1)
        {
            switch (type)
            {
                // Byte and SByte both map to tinyint, which is unsigned (0-255), so reading
                // tinyint back gives System.Byte.
                case "tinyint": return ("System.Byte");                      //      1 Byte
                case "smallint": return ("System.Int16");                    //      2 Bytes
                case "int": return ("System.Int32");                         //      4 Bytes
                case "bigint": return ("System.Int64");                      //      8 Bytes
                case "datetime": return ("System.DateTime");                 //      8 bytes
                case "bit": return ("System.Boolean");                       //      1 bit
                case "nchar": return ("System.String");                      //      2 bytes
                case "float": return ("System.Double");                      //      8 bytes
                case "real": return ("System.Single");                       //      4 bytes
                case "decimal": return ("System.Decimal");                   //     17 bytes
                case "uniqueidentifier": return ("System.Guid");             //     16 bytes
                case "nvarchar": return ("System.String");                   //  2 bytes per character
                case "varbinary":
                case "binary": return ("System.Byte[]");                     

                // Any name not listed above raises ApplicationException, with the type name in its
                // message.
                default: throw new System.ApplicationException("Unsupported type " + type);
            }
        }

        /// <summary>
        /// Follows the same rules as DotNetType2SqlType but returns the enum, so addSize and size
        /// are unused. The same KeyField name check runs first and returns NVarChar.
        /// </summary>
        public static SqlDbType DotNetType2SqlDbType(System.Type type, bool addSize = true, int size = -1)
        {
            // fix -> prevent special cytevio insert of qxid fields (144360)
            if (type.Name == "KeyField")
                return SqlDbType.NVarChar;

            switch (type.FullName)
            {
                case "System.SByte":
                    return(SqlDbType.TinyInt);
                case "System.Byte":
                    return (SqlDbType.TinyInt);
                case "System.Int16":
                    return (SqlDbType.SmallInt);
                case "System.Int32":
                    return (SqlDbType.Int);
                case "System.Int64":
                    return (SqlDbType.BigInt);
                case "System.UInt16":
                    return (SqlDbType.Int);
                case "System.UInt32":
                    return (SqlDbType.BigInt);
                case "System.UInt64":
                    return (SqlDbType.BigInt);

                case "System.DateTime":
                    return (SqlDbType.DateTime);

                case "System.Boolean":
                    return (SqlDbType.Bit);

                case "System.Char":
                    return (SqlDbType.NChar);

                case "System.Double":
                    return (SqlDbType.Float);

                case "System.Single":
                    return (SqlDbType.Real);

                case "System.Decimal":
                    return (SqlDbType.Decimal);

                case "System.Guid":
                    return (SqlDbType.UniqueIdentifier);

                case "System.String":
                    return (SqlDbType.NVarChar);

                // Here Byte[] has its own case, because the default branch below maps anything
                // other than QxID to NVarChar.
                case "System.Byte[]":
                    return (SqlDbType.VarBinary);

                // QxID gets UniqueIdentifier, and every other unlisted type becomes NVarChar.
                default:
                    if (type == typeof(cytevio.interfaces.QxID))
                        return (SqlDbType.UniqueIdentifier);

                    return (SqlDbType.NVarChar);
            }
        }
    }
}
