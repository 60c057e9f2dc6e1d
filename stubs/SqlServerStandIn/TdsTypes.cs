// Stand-in for SQL Server (a replacement for a server that can't be had here).
// Reading side of TDS: a little-endian byte reader, TYPE_INFO and values (RPC parameters, bulk
// load rows), each turned into a value and NpgsqlDbType for binding as a PostgreSQL parameter.
using System.Numerics;
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn;

internal sealed class StandInException(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

internal struct TypeInfo
{
    public byte T, Prec, Scale;
    public int Max;
}

internal sealed class Rd(byte[] b, int p = 0)
{
    public int P = p;
    public bool More => P < b.Length;
    public byte U8() => b[P++];
    public ushort U16() { P += 2; return BitConverter.ToUInt16(b, P - 2); }
    public int I32() { P += 4; return BitConverter.ToInt32(b, P - 4); }
    public long I64() { P += 8; return BitConverter.ToInt64(b, P - 8); }
    public byte[] Bytes(int n) { P += n; return b.AsSpan(P - n, n).ToArray(); }
    public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BVar() => Str(U8());

    public byte[] Plp()
    {
        if (I64() == -1) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }
}

internal static class TdsTypes
{
    public static readonly DateTime Epoch = new(1900, 1, 1);

    private static int? FixedLen(byte t) => t switch
    {
        0x1F => 0, 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3B or 0x3A => 4, 0x7F or 0x3E or 0x3D => 8, _ => null
    };

    private static bool IsShortLen(byte t) => t is 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD;
    private static bool IsLongLen(byte t) => t is 0x63 or 0x23 or 0x22;

    public static TypeInfo ReadTypeInfo(Rd r)
    {
        var ti = new TypeInfo { T = r.U8() };
        switch (ti.T)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F or 0x24: ti.Max = r.U8(); break;
            case 0x6A or 0x6C or 0x37 or 0x3F: ti.Max = r.U8(); ti.Prec = r.U8(); ti.Scale = r.U8(); break;
            case 0xE7 or 0xEF or 0xA7 or 0xAF: ti.Max = r.U16(); r.Bytes(5); break;
            case 0xA5 or 0xAD: ti.Max = r.U16(); break;
            case 0x63 or 0x23: ti.Max = r.I32(); r.Bytes(5); break;
            case 0x22: ti.Max = r.I32(); break;
            default: ti.Max = FixedLen(ti.T) ?? throw new StandInException(50000, $"TDS type 0x{ti.T:X2} is not supported by the SQL Server stand-in."); break;
        }
        return ti;
    }

    public static (object, NpgsqlDbType) ReadValue(Rd r, TypeInfo ti)
    {
        byte t = ti.T;
        byte[] v;
        if (FixedLen(t) is int fl)
        {
            v = fl == 0 ? null : r.Bytes(fl);
            t = t switch { 0x30 or 0x34 or 0x38 or 0x7F => 0x26, 0x32 => 0x68, 0x3B or 0x3E => 0x6D, 0x3D or 0x3A => 0x6F, _ => t };
            if (t == 0x1F) return (DBNull.Value, NpgsqlDbType.Unknown);
        }
        else if (IsShortLen(t))
        {
            if (ti.Max == 0xFFFF) v = r.Plp();
            else { int n = r.U16(); v = n == 0xFFFF ? null : r.Bytes(n); }
        }
        else if (IsLongLen(t)) { int n = r.I32(); v = n < 0 ? null : r.Bytes(n); }
        else { int n = r.U8(); v = n == 0 ? null : r.Bytes(n); }

        int len = v?.Length ?? ti.Max;
        var type = t switch
        {
            0x26 => len == 8 ? NpgsqlDbType.Bigint : len == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint,
            0x68 => NpgsqlDbType.Boolean,
            0x6D => len == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double,
            0x6A or 0x6C or 0x37 or 0x3F => NpgsqlDbType.Numeric,
            0x6F => NpgsqlDbType.Timestamp,
            0x24 => NpgsqlDbType.Uuid,
            0xA5 or 0xAD or 0x22 => NpgsqlDbType.Bytea,
            _ => NpgsqlDbType.Unknown, // character data: PostgreSQL infers the type from the context
        };
        if (v == null) return (DBNull.Value, type);
        object o = t switch
        {
            0x26 => len switch { 1 => (short)v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
            0x68 => v[0] != 0,
            0x6D => len == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
            0x6F => len == 4
                ? Epoch.AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2))
                : Epoch.AddDays(BitConverter.ToInt32(v)).AddTicks((long)Math.Round(BitConverter.ToUInt32(v, 4) * 1e7 / 300)),
            0x24 => new Guid(v),
            0xA5 or 0xAD or 0x22 => v,
            0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(v),
            0xA7 or 0xAF or 0x23 => Encoding.Latin1.GetString(v),
            _ => ToDecimal(v, ti.Scale),
        };
        return (o, type);
    }

    private static decimal ToDecimal(byte[] v, int scale)
    {
        var m = new BigInteger(v.AsSpan(1), isUnsigned: true);
        if (m.GetBitLength() > 96 || scale > 28) throw new StandInException(8115, "Decimal value is out of the range the SQL Server stand-in supports.");
        var b = new byte[12];
        m.TryWriteBytes(b, out _, isUnsigned: true);
        return new decimal(BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), v[0] == 0, (byte)scale);
    }
}
