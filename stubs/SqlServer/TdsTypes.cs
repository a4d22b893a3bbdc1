// Stand-in for SQL Server: reads the TDS type information and values that SqlClient sends in RPC
// parameters and table-valued parameters, and writes result columns, as MS-TDS describes them.
namespace SqlServerStandIn;

using System.Buffers.Binary;
using System.Text;
using NpgsqlTypes;

/// <summary>
/// The type of a value on the wire, with the PostgreSQL type it is handed on as.
/// </summary>
internal sealed record TdsType(byte Code, int Length, byte Scale)
{
    public const byte IntN = 0x26;
    public const byte BitN = 0x68;
    public const byte FloatN = 0x6D;
    public const byte GuidN = 0x24;
    public const byte DateTime2N = 0x2A;
    public const byte NVarChar = 0xE7;
    public const byte VarChar = 0xA7;
    public const byte NChar = 0xEF;
    public const byte Char = 0xAF;
    public const byte VarBinary = 0xA5;
    public const byte Binary = 0xAD;
    public const byte Tvp = 0xF3;

    /// <summary>Gets a value indicating whether values are sent in partial length chunks.</summary>
    public bool IsPlp => this.Length == 0xFFFF && this.Code is NVarChar or VarChar or VarBinary;

    /// <summary>Gets the PostgreSQL type of the values.</summary>
    public NpgsqlDbType PostgresType => this.Code switch
    {
        IntN => this.Length switch { 8 => NpgsqlDbType.Bigint, 4 => NpgsqlDbType.Integer, _ => NpgsqlDbType.Smallint },
        BitN => NpgsqlDbType.Boolean,
        FloatN => NpgsqlDbType.Double,
        GuidN => NpgsqlDbType.Uuid,
        DateTime2N => NpgsqlDbType.Timestamp,
        VarBinary or Binary => NpgsqlDbType.Bytea,
        _ => NpgsqlDbType.Text,
    };
}

/// <summary>
/// Reads TDS values from a message.
/// </summary>
internal sealed class TdsReader
{
    private static readonly DateTime Epoch = new(1, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
    private readonly byte[] data;

    public TdsReader(byte[] data, int position = 0)
    {
        this.data = data;
        this.Position = position;
    }

    public int Position { get; set; }

    public bool AtEnd => this.Position >= this.data.Length;

    public byte Byte() => this.data[this.Position++];

    public ushort UShort()
    {
        ushort value = BinaryPrimitives.ReadUInt16LittleEndian(this.data.AsSpan(this.Position));
        this.Position += 2;
        return value;
    }

    public uint UInt()
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(this.data.AsSpan(this.Position));
        this.Position += 4;
        return value;
    }

    public byte[] Bytes(int count)
    {
        byte[] value = this.data.AsSpan(this.Position, count).ToArray();
        this.Position += count;
        return value;
    }

    public string Unicode(int characters) => Encoding.Unicode.GetString(this.Bytes(characters * 2));

    public string BVarChar() => this.Unicode(this.Byte());

    /// <summary>Skips the ALL_HEADERS of a request.</summary>
    public void SkipAllHeaders()
    {
        int start = this.Position;
        uint total = this.UInt();
        this.Position = start + (int)total;
    }

    public TdsType TypeInfo()
    {
        byte code = this.Byte();
        switch (code)
        {
            case TdsType.IntN or TdsType.BitN or TdsType.FloatN or TdsType.GuidN:
                return new TdsType(code, this.Byte(), 0);
            case TdsType.DateTime2N:
                return new TdsType(code, 0, this.Byte());
            case TdsType.NVarChar or TdsType.VarChar or TdsType.NChar or TdsType.Char:
                {
                    int length = this.UShort();
                    // The collation bytes are skipped, so varchar and char values are later read
                    // as Latin-1 whatever code page the collation names, unlike SQL Server, which
                    // uses that code page.
                    this.Position += 5;
                    return new TdsType(code, length, 0);
                }

            case TdsType.VarBinary or TdsType.Binary:
                return new TdsType(code, this.UShort(), 0);
            case TdsType.Tvp:
                return new TdsType(code, 0, 0);
            default:
                // Any other type, such as decimal, money or datetime, fails here, while SQL Server
                // accepts those types.
                throw new NotSupportedException($"The stand-in does not take the TDS type 0x{code:X2}.");
        }
    }

    /// <summary>Reads a value of <paramref name="type"/>; a database null gives null.</summary>
    public object? Value(TdsType type)
    {
        if (type.IsPlp)
        {
            byte[]? plp = this.Plp();
            return plp is null ? null : Decode(type, plp);
        }

        bool hasShortLength = type.Code is TdsType.NVarChar or TdsType.VarChar or TdsType.NChar or TdsType.Char or TdsType.VarBinary or TdsType.Binary;
        int length = hasShortLength ? this.UShort() : this.Byte();
        if (hasShortLength ? length == 0xFFFF : length == 0)
        {
            return null;
        }

        byte[] bytes = this.Bytes(length);
        return type.Code switch
        {
            TdsType.IntN => length switch
            {
                1 => (short)bytes[0],
                2 => BitConverter.ToInt16(bytes),
                4 => BitConverter.ToInt32(bytes),
                _ => BitConverter.ToInt64(bytes),
            },
            TdsType.BitN => bytes[0] != 0,
            TdsType.FloatN => length == 4 ? (double)BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes),
            TdsType.GuidN => new Guid(bytes),
            TdsType.DateTime2N => DateTime2(bytes, type.Scale),
            _ => Decode(type, bytes),
        };
    }

    private static object Decode(TdsType type, byte[] bytes) => type.Code switch
    {
        TdsType.NVarChar or TdsType.NChar => Encoding.Unicode.GetString(bytes),
        TdsType.VarChar or TdsType.Char => Encoding.Latin1.GetString(bytes),
        _ => bytes,
    };

    private static DateTime DateTime2(byte[] bytes, byte scale)
    {
        int timeLength = bytes.Length - 3;
        long time = 0;
        for (int i = timeLength - 1; i >= 0; i--)
        {
            time = (time << 8) | bytes[i];
        }

        int days = bytes[timeLength] | (bytes[timeLength + 1] << 8) | (bytes[timeLength + 2] << 16);
        for (int i = scale; i < 7; i++)
        {
            time *= 10;
        }

        return Epoch.AddDays(days).AddTicks(time);
    }

    private byte[]? Plp()
    {
        ulong total = BinaryPrimitives.ReadUInt64LittleEndian(this.data.AsSpan(this.Position));
        this.Position += 8;
        if (total == ulong.MaxValue)
        {
            return null;
        }

        var buffer = new MemoryStream();
        for (uint chunk = this.UInt(); chunk != 0; chunk = this.UInt())
        {
            buffer.Write(this.data, this.Position, (int)chunk);
            this.Position += (int)chunk;
        }

        return buffer.ToArray();
    }
}

/// <summary>
/// Writes the tokens of a TDS response.
/// </summary>
internal sealed class TdsWriter
{
    public const ushort DoneMore = 0x01;
    public const ushort DoneError = 0x02;
    public const ushort DoneCount = 0x10;
    public const ushort DoneAttention = 0x20;
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private static readonly DateTime Epoch = new(1, 1, 1);
    private readonly MemoryStream buffer = new();

    public byte[] ToArray() => this.buffer.ToArray();

    public void Byte(byte value) => this.buffer.WriteByte(value);

    public void UShort(int value)
    {
        this.Byte((byte)value);
        this.Byte((byte)(value >> 8));
    }

    public void UInt(uint value)
    {
        this.UShort((int)(value & 0xFFFF));
        this.UShort((int)(value >> 16));
    }

    public void Bytes(byte[] value) => this.buffer.Write(value);

    public void BVarChar(string value)
    {
        this.Byte((byte)value.Length);
        this.Bytes(Encoding.Unicode.GetBytes(value));
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        this.Byte(0xE3);
        this.UShort(3 + newValue.Length + oldValue.Length);
        this.Byte(type);
        this.Byte((byte)newValue.Length);
        this.Bytes(newValue);
        this.Byte((byte)oldValue.Length);
        this.Bytes(oldValue);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        byte[] newBytes = Encoding.Unicode.GetBytes(newValue);
        byte[] oldBytes = Encoding.Unicode.GetBytes(oldValue);
        this.Byte(0xE3);
        this.UShort(3 + newBytes.Length + oldBytes.Length);
        this.Byte(type);
        this.BVarChar(newValue);
        this.BVarChar(oldValue);
    }

    public void CollationEnvChange() => this.EnvChange(7, Collation, []);

    public void LoginAck(string programName)
    {
        this.Byte(0xAD);
        this.UShort(1 + 4 + 1 + (programName.Length * 2) + 4);
        this.Byte(1);
        this.Bytes([0x74, 0x00, 0x00, 0x04]);
        this.BVarChar(programName);
        this.Bytes([16, 0, 0, 1]);
    }

    /// <summary>Writes a DONE token; <paramref name="select"/> tells SqlClient to leave the count out of the rows affected.</summary>
    public void Done(byte token, ushort status, long rowCount, bool select = false)
    {
        this.Byte(token);
        this.UShort(status);
        this.UShort(select ? 0xC1 : 0xC5);
        this.UInt((uint)rowCount);
        this.UInt((uint)(rowCount >> 32));
    }

    public void ReturnStatus(int value)
    {
        this.Byte(0x79);
        this.UInt((uint)value);
    }

    public void Error(int number, string message)
    {
        const string server = "stand-in";
        this.Byte(0xAA);
        this.UShort(4 + 1 + 1 + 2 + (message.Length * 2) + 1 + (server.Length * 2) + 1 + 4);
        this.UInt((uint)number);
        this.Byte(1);
        this.Byte(16);
        this.UShort(message.Length);
        this.Bytes(Encoding.Unicode.GetBytes(message));
        this.BVarChar(server);
        this.Byte(0);
        this.UInt(1);
    }

    /// <summary>Tells whether a column of <paramref name="type"/> is sent as nvarchar(max) or varbinary(max).</summary>
    private static bool IsPlp(Type type) =>
        type != typeof(Guid) && Type.GetTypeCode(type) is not (TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 or TypeCode.Boolean or TypeCode.Double or TypeCode.Single or TypeCode.Decimal or TypeCode.DateTime);

    /// <summary>Writes the column metadata of a result set, every column nullable.</summary>
    public void ColumnMetadata(IReadOnlyList<(string Name, Type Type)> columns)
    {
        this.Byte(0x81);
        this.UShort(columns.Count);
        foreach ((string name, Type type) in columns)
        {
            this.UInt(0);
            this.UShort(0x0001);
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int16: this.Bytes([TdsType.IntN, 1]); break;
                case TypeCode.Int32: this.Bytes([TdsType.IntN, 4]); break;
                case TypeCode.Int64: this.Bytes([TdsType.IntN, 8]); break;
                case TypeCode.Boolean: this.Bytes([TdsType.BitN, 1]); break;
                // Decimal columns are described and sent as 8-byte float rather than as the
                // decimal type SQL Server would send.
                case TypeCode.Double or TypeCode.Single or TypeCode.Decimal: this.Bytes([TdsType.FloatN, 8]); break;
                case TypeCode.DateTime: this.Bytes([TdsType.DateTime2N, 7]); break;
                default:
                    if (type == typeof(Guid))
                    {
                        this.Bytes([TdsType.GuidN, 16]);
                    }
                    else if (type == typeof(byte[]))
                    {
                        this.Byte(TdsType.VarBinary);
                        this.UShort(0xFFFF);
                    }
                    else
                    {
                        // Every column of any other type, whatever its PostgreSQL type, is sent as
                        // nvarchar(max) with one fixed collation.
                        this.Byte(TdsType.NVarChar);
                        this.UShort(0xFFFF);
                        this.Bytes(Collation);
                    }

                    break;
            }

            this.BVarChar(name);
        }
    }

    /// <summary>Writes a row of values of the types given to <see cref="ColumnMetadata"/>.</summary>
    public void Row(object?[] values, IReadOnlyList<(string Name, Type Type)> columns)
    {
        this.Byte(0xD1);
        for (int i = 0; i < values.Length; i++)
        {
            object? value = values[i] is DBNull ? null : values[i];
            Type type = columns[i].Type;
            if (IsPlp(type))
            {
                this.Plp(value is null ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!));
                continue;
            }

            if (value is null)
            {
                this.Byte(0);
                continue;
            }

            switch (value)
            {
                case short s: this.Byte(1); this.Byte((byte)s); break;
                case int n: this.Byte(4); this.UInt((uint)n); break;
                case long l: this.Byte(8); this.Bytes(BitConverter.GetBytes(l)); break;
                case bool b: this.Byte(1); this.Byte(b ? (byte)1 : (byte)0); break;
                case Guid g: this.Byte(16); this.Bytes(g.ToByteArray()); break;
                case DateTime d:
                    {
                        long ticks = d.TimeOfDay.Ticks;
                        int days = (d.Date - Epoch).Days;
                        this.Byte(8);
                        for (int k = 0; k < 5; k++)
                        {
                            this.Byte((byte)(ticks >> (8 * k)));
                        }

                        this.Byte((byte)days);
                        this.Byte((byte)(days >> 8));
                        this.Byte((byte)(days >> 16));
                        break;
                    }

                default:
                    this.Byte(8);
                    this.Bytes(BitConverter.GetBytes(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture)));
                    break;
            }
        }
    }

    private void Plp(byte[]? value)
    {
        if (value is null)
        {
            this.Bytes(BitConverter.GetBytes(ulong.MaxValue));
            return;
        }

        this.Bytes(BitConverter.GetBytes((ulong)value.Length));
        if (value.Length > 0)
        {
            this.UInt((uint)value.Length);
            this.Bytes(value);
        }

        this.UInt(0);
    }
}
