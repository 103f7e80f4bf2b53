// Stand-in for SQL Server, for the tests only: the TDS data types and response tokens it reads and
// writes. Not a SQL Server.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A TDS TYPE_INFO: how a parameter or column value is laid out.</summary>
public sealed class TypeInfo
{
    static readonly Dictionary<byte, int> FixedLengths = new()
    {
        [0x30] = 1, [0x32] = 1, [0x34] = 2, [0x38] = 4, [0x3A] = 4, [0x3B] = 4, [0x3C] = 8, [0x3D] = 8, [0x3E] = 8, [0x7A] = 4, [0x7F] = 8
    };
    internal static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Epoch1900 = new(1900, 1, 1);

    public byte Token;
    public int Length;
    public byte Precision;
    public byte Scale;
    public byte[] Collation;

    bool IsText => Token is 0xA7 or 0xAF or 0xE7 or 0xEF;
    bool IsVariable => IsText || Token is 0xA5 or 0xAD;
    bool IsPlp => IsVariable && Length == 0xFFFF;

    /// <summary>
    /// Columns are described by their SqlType alone: integers, floats and datetimes as the nullable
    /// N types, binary as varbinary(max) and all else as nvarchar(max). SQL Server describes each
    /// column by its declared type.
    /// </summary>
    public static TypeInfo For(SqlType type) => type switch
    {
        SqlType.Int => new TypeInfo { Token = 0x26, Length = 4 },
        SqlType.BigInt => new TypeInfo { Token = 0x26, Length = 8 },
        SqlType.Bit => new TypeInfo { Token = 0x68, Length = 1 },
        SqlType.Guid => new TypeInfo { Token = 0x24, Length = 16 },
        SqlType.Float => new TypeInfo { Token = 0x6D, Length = 8 },
        SqlType.DateTime => new TypeInfo { Token = 0x6F, Length = 8 },
        SqlType.VarBinary => new TypeInfo { Token = 0xA5, Length = 0xFFFF },
        _ => new TypeInfo { Token = 0xE7, Length = 0xFFFF, Collation = DefaultCollation }
    };

    public static TypeInfo Read(BinaryReader reader)
    {
        var type = new TypeInfo { Token = reader.ReadByte() };
        if (FixedLengths.TryGetValue(type.Token, out var length))
            type.Length = length;
        else if (type.Token is 0x24 or 0x26 or 0x68 or 0x6D or 0x6E or 0x6F)
            type.Length = reader.ReadByte();
        else if (type.Token is 0x6A or 0x6C)
            (type.Length, type.Precision, type.Scale) = (reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
        else if (type.Token is 0x29 or 0x2A or 0x2B)
            type.Scale = reader.ReadByte();
        else if (type.IsVariable)
        {
            type.Length = reader.ReadUInt16();
            if (type.IsText)
                type.Collation = reader.ReadBytes(5);
        }
        else if (type.Token != 0x28)
            throw new SqlServerError(8016, $"The stand-in does not take parameters of TDS type 0x{type.Token:X2}.");
        return type;
    }

    public void Write(BinaryWriter writer)
    {
        writer.Write(Token);
        if (Token is 0x24 or 0x26 or 0x68 or 0x6D or 0x6E or 0x6F)
            writer.Write((byte)Length);
        else if (IsVariable)
        {
            writer.Write((ushort)Length);
            if (IsText)
                writer.Write(Collation ?? DefaultCollation);
        }
        else
            throw new SqlServerError(8016, $"The stand-in does not return values of TDS type 0x{Token:X2}.");
    }

    public object ReadValue(BinaryReader reader)
    {
        byte[] data;
        if (IsPlp)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            var chunks = new MemoryStream();
            for (var chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                chunks.Write(reader.ReadBytes((int)chunk));
            data = chunks.ToArray();
        }
        else if (IsVariable)
        {
            var length = reader.ReadUInt16();
            if (length == 0xFFFF)
                return null;
            data = reader.ReadBytes(length);
        }
        else
        {
            var length = FixedLengths.ContainsKey(Token) ? Length : reader.ReadByte();
            if (length == 0)
                return null;
            data = reader.ReadBytes(length);
        }

        switch (Token)
        {
            case 0xE7 or 0xEF:
                return Encoding.Unicode.GetString(data);
            case 0xA7 or 0xAF:
                return Encoding.Latin1.GetString(data);
            case 0xA5 or 0xAD:
                return data;
            case 0x24:
                return new Guid(data);
            case 0x32 or 0x68:
                return data[0] != 0;
            case 0x30 or 0x34 or 0x38 or 0x7F or 0x26:
                return data.Length switch { 1 => data[0], 2 => BitConverter.ToInt16(data), 4 => BitConverter.ToInt32(data), _ => BitConverter.ToInt64(data) };
            case 0x3B or 0x3E or 0x6D:
                return data.Length == 4 ? BitConverter.ToSingle(data) : BitConverter.ToDouble(data);
            case 0x3C or 0x7A or 0x6E:
                return (data.Length == 4 ? BitConverter.ToInt32(data) : ((long)BitConverter.ToInt32(data) << 32) | BitConverter.ToUInt32(data, 4)) / 10000m;
            case 0x3A or 0x3D or 0x6F:
                return data.Length == 4
                    ? Epoch1900.AddDays(BitConverter.ToUInt16(data)).AddMinutes(BitConverter.ToUInt16(data, 2))
                    : Epoch1900.AddDays(BitConverter.ToInt32(data)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0);
            case 0x6A or 0x6C:
                var magnitude = new decimal(BitConverter.ToInt32(data, 1), data.Length > 5 ? BitConverter.ToInt32(data, 5) : 0, data.Length > 9 ? BitConverter.ToInt32(data, 9) : 0, data[0] == 0, Scale);
                return magnitude;
            case 0x28:
                return DateTime.MinValue.AddDays(data[0] | data[1] << 8 | data[2] << 16);
            case 0x2A:
                var time = new byte[8];
                Array.Copy(data, time, data.Length - 3);
                var days = data[^3] | data[^2] << 8 | data[^1] << 16;
                return DateTime.MinValue.AddDays(days).AddTicks(BitConverter.ToInt64(time) * (long)Math.Pow(10, 7 - Scale));
            default:
                throw new SqlServerError(8016, $"The stand-in does not take parameters of TDS type 0x{Token:X2}.");
        }
    }

    public void WriteValue(BinaryWriter writer, object value)
    {
        if (IsVariable)
        {
            var data = value == null ? null
                : Token is 0xA5 or 0xAD ? value as byte[] ?? Encoding.Unicode.GetBytes(Text(value))
                : Token is 0xA7 or 0xAF ? Encoding.Latin1.GetBytes(Text(value)) : Encoding.Unicode.GetBytes(Text(value));
            if (IsPlp)
            {
                writer.Write(data == null ? ulong.MaxValue : (ulong)data.Length);
                if (data == null)
                    return;
                if (data.Length > 0)
                {
                    writer.Write((uint)data.Length);
                    writer.Write(data);
                }
                writer.Write(0u);
            }
            else
            {
                writer.Write(data == null ? (ushort)0xFFFF : (ushort)data.Length);
                if (data != null)
                    writer.Write(data);
            }
            return;
        }

        if (value == null)
        {
            writer.Write((byte)0);
            return;
        }
        writer.Write((byte)Length);
        switch (Token)
        {
            case 0x26:
                var number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                if (Length == 1) writer.Write((byte)number);
                else if (Length == 2) writer.Write((short)number);
                else if (Length == 4) writer.Write((int)number);
                else writer.Write(number);
                break;
            case 0x68:
                writer.Write(value switch
                {
                    bool flag => flag,
                    string text => text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase),
                    _ => Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0
                });
                break;
            case 0x24:
                var guid = value switch { Guid id => id, byte[] bytes => new Guid(bytes), _ => Guid.Parse(Text(value)) };
                writer.Write(guid.ToByteArray());
                break;
            case 0x6D:
                var real = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (Length == 4) writer.Write((float)real);
                else writer.Write(real);
                break;
            case 0x6F:
                var time = value is DateTime dateTime ? dateTime : DateTime.Parse(Text(value), CultureInfo.InvariantCulture);
                writer.Write((time.Date - Epoch1900).Days);
                writer.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 3 / 10));
                break;
            default:
                throw new SqlServerError(8016, $"The stand-in does not return values of TDS type 0x{Token:X2}.");
        }
    }

    static string Text(object value) => value is double real ? real.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
}

/// <summary>Builds the token stream of one response.</summary>
public sealed class TokenWriter
{
    readonly MemoryStream buffer = new();
    readonly BinaryWriter writer;

    public TokenWriter() => writer = new BinaryWriter(buffer, Encoding.Unicode);

    public byte[] ToArray() => buffer.ToArray();

    public void Done(byte token, ushort status, ushort command, long rows)
    {
        writer.Write(token);
        writer.Write(status);
        writer.Write(command);
        writer.Write(rows);
    }

    public void Error(int number, string message, byte severity)
    {
        var body = new TokenWriter();
        body.writer.Write(number);
        body.writer.Write((byte)1);
        body.writer.Write(severity);
        body.writer.Write((ushort)message.Length);
        body.writer.Write(Encoding.Unicode.GetBytes(message));
        body.ShortText("standin");
        body.ShortText("");
        body.writer.Write(1);
        Token(0xAA, body.ToArray());
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        var body = new TokenWriter();
        body.writer.Write(type);
        body.ShortText(newValue);
        body.ShortText(oldValue);
        Token(0xE3, body.ToArray());
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        var body = new TokenWriter();
        body.writer.Write(type);
        body.writer.Write((byte)newValue.Length);
        body.writer.Write(newValue);
        body.writer.Write((byte)oldValue.Length);
        body.writer.Write(oldValue);
        Token(0xE3, body.ToArray());
    }

    public void LoginAck()
    {
        var body = new TokenWriter();
        body.writer.Write((byte)1);
        // The acknowledgement always claims the SQL interface, TDS 7.4 and a fixed program
        // version, whatever version the client asked for.
        body.writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        body.ShortText("Microsoft SQL Server");
        body.writer.Write(new byte[] { 16, 0, 0x03, 0xE8 });
        Token(0xAD, body.ToArray());
    }

    public void ReturnStatus(int value)
    {
        writer.Write((byte)0x79);
        writer.Write(value);
    }

    public void ReturnValue(ushort ordinal, string name, TypeInfo type, object value)
    {
        writer.Write((byte)0xAC);
        writer.Write(ordinal);
        ShortText(name);
        writer.Write((byte)0x01);
        writer.Write(0u);
        writer.Write((ushort)0x0001);
        type.Write(writer);
        type.WriteValue(writer, value);
    }

    /// <summary>A statement's result set, if any, and its DONE token.</summary>
    public void Result(StatementResult result, byte doneToken, bool noCount)
    {
        if (result.Columns != null)
        {
            var types = result.Columns.Select(column => TypeInfo.For(column.Type)).ToList();
            writer.Write((byte)0x81);
            writer.Write((ushort)result.Columns.Count);
            for (var i = 0; i < types.Count; i++)
            {
                // Each column is sent with user type 0 and the nullable flag set, even where SQL
                // Server would report a NOT NULL column.
                writer.Write(0u);
                writer.Write((ushort)0x0001);
                types[i].Write(writer);
                ShortText(result.Columns[i].Name);
            }
            foreach (var row in result.Rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < types.Count; i++)
                    types[i].WriteValue(writer, row[i]);
            }
        }
        var counted = result.RowsAffected >= 0 && (!noCount || result.Columns != null);
        Done(doneToken, (ushort)(0x01 | (counted ? 0x10 : 0)), result.Command, counted ? result.RowsAffected : 0);
    }

    void ShortText(string text)
    {
        writer.Write((byte)text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
    }

    void Token(byte token, byte[] body)
    {
        writer.Write(token);
        writer.Write((ushort)body.Length);
        writer.Write(body);
    }
}
