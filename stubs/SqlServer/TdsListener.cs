// Stand-in for SQL Server: listens for TDS on a loopback port and hands each request on to
// PostgreSQL through Npgsql, one PostgreSQL connection per TDS connection. Written from the MS-TDS
// documentation and from the library's callers.
namespace SqlServerStandIn;

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

/// <summary>
/// The stand-in for SQL Server: accepts TDS connections on 127.0.0.1.
/// </summary>
public sealed class TdsListener : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly string postgresConnectionString;
    private readonly CancellationTokenSource stopping = new();
    private Task acceptLoop = Task.CompletedTask;

    /// <summary>Initializes a new instance of the <see cref="TdsListener"/> class; port 0 takes a free port.</summary>
    public TdsListener(int port, string postgresConnectionString)
    {
        this.listener = new TcpListener(IPAddress.Loopback, port);
        this.postgresConnectionString = postgresConnectionString;
    }

    /// <summary>Gets the port listened on.</summary>
    public int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

    /// <summary>Starts accepting connections.</summary>
    public void Start()
    {
        this.listener.Start();
        this.acceptLoop = this.AcceptAsync();
    }

    /// <summary>Stops listening.</summary>
    public async ValueTask DisposeAsync()
    {
        this.stopping.Cancel();
        this.listener.Stop();
        await this.acceptLoop;
    }

    private async Task AcceptAsync()
    {
        while (!this.stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await this.listener.AcceptTcpClientAsync(this.stopping.Token);
            }
            catch (Exception)
            {
                return;
            }

            _ = Task.Run(() => new TdsSession(client, this.postgresConnectionString).RunAsync(this.stopping.Token));
        }
    }
}

/// <summary>
/// One TDS connection and the PostgreSQL connection that does its work.
/// </summary>
internal sealed class TdsSession
{
    private const byte SqlBatch = 0x01;
    private const byte Rpc = 0x03;
    private const byte Attention = 0x06;
    private const byte TransactionManager = 0x0E;
    private const byte Login = 0x10;
    private const byte PreLogin = 0x12;
    private const byte DoneToken = 0xFD;
    private const byte DoneProcToken = 0xFE;
    private const byte DoneInProcToken = 0xFF;
    private const int PacketSize = 4096;

    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly string postgresConnectionString;
    private NpgsqlConnection? postgres;
    private long rowCount;
    private long transactionId;

    public TdsSession(TcpClient client, string postgresConnectionString)
    {
        this.client = client;
        this.stream = client.GetStream();
        this.postgresConnectionString = postgresConnectionString;
    }

    private NpgsqlConnection Postgres => this.postgres!;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using (this.client)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    (byte type, byte[] payload)? message = await this.ReadMessageAsync(cancellationToken);
                    if (message is null)
                    {
                        break;
                    }

                    byte[] response = await this.HandleAsync(message.Value.type, message.Value.payload);
                    await this.SendAsync(response, cancellationToken);
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or SocketException)
            {
            }
            finally
            {
                if (this.postgres is not null)
                {
                    await this.postgres.DisposeAsync();
                }
            }
        }
    }

    private async Task<byte[]> HandleAsync(byte type, byte[] payload)
    {
        var writer = new TdsWriter();
        switch (type)
        {
            case PreLogin:
                return PreLoginResponse();
            case Login:
                await this.LoginAsync(payload, writer);
                break;
            case SqlBatch:
                await this.BatchAsync(payload, writer);
                break;
            case Rpc:
                await this.RpcAsync(payload, writer);
                break;
            case TransactionManager:
                await this.TransactionAsync(payload, writer);
                break;
            case Attention:
                writer.Done(DoneToken, TdsWriter.DoneAttention, 0);
                break;
            default:
                writer.Error(50000, $"The stand-in does not take TDS messages of type {type}.");
                writer.Done(DoneToken, TdsWriter.DoneError, 0);
                break;
        }

        return writer.ToArray();
    }

    private static byte[] PreLoginResponse()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator.
        byte[][] options = [[16, 0, 0, 1, 0, 0], [0x02], [0x00], [], [0x00]];
        int offset = (options.Length * 5) + 1;
        var header = new List<byte>();
        var data = new List<byte>();
        for (int token = 0; token < options.Length; token++)
        {
            header.Add((byte)token);
            header.Add((byte)(offset >> 8));
            header.Add((byte)offset);
            header.Add(0);
            header.Add((byte)options[token].Length);
            data.AddRange(options[token]);
            offset += options[token].Length;
        }

        header.Add(0xFF);
        return [.. header, .. data];
    }

    private async Task LoginAsync(byte[] payload, TdsWriter writer)
    {
        // Only the database name is read from the login request; the user name, password and
        // requested packet size are ignored, so every login succeeds, unlike SQL Server, which
        // rejects bad credentials with a login error.
        var reader = new TdsReader(payload, 68);
        int databaseOffset = reader.UShort();
        int databaseLength = reader.UShort();
        string database = databaseLength == 0 ? "master" : new TdsReader(payload, databaseOffset).Unicode(databaseLength);

        this.postgres = new NpgsqlConnection(this.postgresConnectionString);
        await this.postgres.OpenAsync();
        await using (var command = new NpgsqlCommand("SET enable_hashjoin = off; SET enable_mergejoin = off", this.postgres))
        {
            await command.ExecuteNonQueryAsync();
        }

        await StoredObjects.EnsureCatalogAsync(this.postgres);

        // The requested database is only echoed back in this ENVCHANGE, and queries still run in
        // whatever database the PostgreSQL connection string names, whereas SQL Server switches
        // the session to the requested database.
        writer.EnvChange(1, database, "master");
        writer.CollationEnvChange();
        writer.LoginAck("SQL Server stand-in");
        // The packet size is always reported as 4096, whatever the client asked for, while SQL
        // Server takes the size requested at login.
        writer.EnvChange(4, PacketSize.ToString(System.Globalization.CultureInfo.InvariantCulture), PacketSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
        writer.Done(DoneToken, 0, 0);
    }

    private async Task BatchAsync(byte[] payload, TdsWriter writer)
    {
        var reader = new TdsReader(payload);
        reader.SkipAllHeaders();
        string batch = Encoding.Unicode.GetString(payload, reader.Position, payload.Length - reader.Position);
        List<Token> tokens = TSqlTranslator.Tokenize(batch);
        try
        {
            if (!await StoredObjects.TryStoreAsync(this.Postgres, batch, tokens))
            {
                await this.ExecuteAsync(TSqlTranslator.SplitStatements(tokens), new Dictionary<string, (object?, NpgsqlDbType)>(), new Dictionary<string, string>(), writer, DoneToken);
            }

            writer.Done(DoneToken, 0, 0);
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException or NotSupportedException or InvalidCastException)
        {
            WriteError(writer, exception);
            writer.Done(DoneToken, TdsWriter.DoneError, 0);
        }
    }

    private async Task RpcAsync(byte[] payload, TdsWriter writer)
    {
        var reader = new TdsReader(payload);
        reader.SkipAllHeaders();
        int nameLength = reader.UShort();
        // Of the procedure IDs that SQL Server accepts in place of a name, only sp_executesql's is
        // recognised here; any other ID becomes a procedure named unknown.
        string name = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "unknown") : reader.Unicode(nameLength);
        reader.UShort();

        var values = new List<(string Name, TdsType Type, object? Value)>();
        var tables = new Dictionary<string, (List<TdsType> Columns, List<object?[]> Rows)>(StringComparer.OrdinalIgnoreCase);
        while (!reader.AtEnd)
        {
            string parameterName = reader.BVarChar();
            // The parameter status flags are skipped, so output parameters are never sent back as
            // RETURNVALUE tokens, as SQL Server sends them.
            reader.Byte();
            TdsType type = reader.TypeInfo();
            if (type.Code == TdsType.Tvp)
            {
                tables[parameterName] = ReadTable(reader);
            }
            else
            {
                values.Add((parameterName, type, reader.Value(type)));
            }
        }

        var created = new List<string>();
        try
        {
            var variables = new Dictionary<string, (object?, NpgsqlDbType)>(StringComparer.OrdinalIgnoreCase);
            var tableNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                // The parameter declaration string that sp_executesql takes as its second argument
                // is skipped, so each variable gets its PostgreSQL type from the TDS type it was
                // sent with rather than from the declared type.
                foreach ((string parameterName, TdsType type, object? value) in values.Skip(2))
                {
                    variables[parameterName] = (value, type.PostgresType);
                }

                string statement = (string)values[0].Value!;
                await this.ExecuteAsync(TSqlTranslator.SplitStatements(TSqlTranslator.Tokenize(statement)), variables, tableNames, writer, DoneInProcToken);
            }
            else
            {
                var nameTokens = TSqlTranslator.Tokenize(name).Where(t => t.Kind != TokenKind.Space).ToList();
                int index = 0;
                Procedure procedure = await StoredObjects.LoadProcedureAsync(this.Postgres, StoredObjects.ReadName(nameTokens, ref index));
                foreach (ProcedureParameter parameter in procedure.Parameters)
                {
                    if (parameter.IsTable)
                    {
                        string table = "tvp_" + parameter.Name.TrimStart('@').ToLowerInvariant();
                        (List<TdsType> Columns, List<object?[]> Rows) rows = tables.TryGetValue(parameter.Name, out var given) ? given : ([], []);
                        await this.CreateTableAsync(table, parameter.TypeName, rows.Columns, rows.Rows);
                        created.Add(table);
                        tableNames[parameter.Name] = table;
                        continue;
                    }

                    int supplied = values.FindIndex(v => v.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase));
                    if (supplied >= 0)
                    {
                        variables[parameter.Name] = (values[supplied].Value, values[supplied].Type.PostgresType);
                    }
                    else if (parameter.HasDefault)
                    {
                        variables[parameter.Name] = (parameter.Default, parameter.Type);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Procedure '{procedure.Name}' expects parameter '{parameter.Name}', which was not supplied.");
                    }
                }

                await this.ExecuteAsync(procedure.Body, variables, tableNames, writer, DoneInProcToken);
            }

            // The return status is always 0, not the value the procedure returns as it would be in
            // SQL Server.
            writer.ReturnStatus(0);
            writer.Done(DoneProcToken, 0, 0);
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException or NotSupportedException or InvalidCastException)
        {
            WriteError(writer, exception);
            writer.Done(DoneProcToken, TdsWriter.DoneError, 0);
        }
        finally
        {
            foreach (string table in created)
            {
                if (this.Postgres.FullState == System.Data.ConnectionState.Open)
                {
                    await using var drop = new NpgsqlCommand($"DROP TABLE IF EXISTS {table}", this.Postgres);
                    try
                    {
                        await drop.ExecuteNonQueryAsync();
                    }
                    catch (PostgresException)
                    {
                    }
                }
            }
        }
    }

    private static (List<TdsType> Columns, List<object?[]> Rows) ReadTable(TdsReader reader)
    {
        reader.BVarChar();
        reader.BVarChar();
        reader.BVarChar();
        var columns = new List<TdsType>();
        int count = reader.UShort();
        if (count != 0xFFFF)
        {
            for (int i = 0; i < count; i++)
            {
                reader.UInt();
                reader.UShort();
                columns.Add(reader.TypeInfo());
                reader.BVarChar();
            }
        }

        for (byte token = reader.Byte(); token != 0; token = reader.Byte())
        {
            // TVP_ORDER_UNIQUE (0x10) and TVP_COLUMN_ORDERING (0x11) carry column numbers only.
            int skipped = reader.UShort();
            reader.Position += token == 0x10 ? skipped * 3 : skipped * 2;
        }

        var rows = new List<object?[]>();
        while (reader.Byte() == 0x01)
        {
            var row = new object?[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                row[i] = reader.Value(columns[i]);
            }

            rows.Add(row);
        }

        return (columns, rows);
    }

    private async Task CreateTableAsync(string table, string typeName, List<TdsType> types, List<object?[]> rows)
    {
        List<(string Name, string Type)> columns = await StoredObjects.LoadTableTypeAsync(this.Postgres, typeName);
        string definition = string.Join(", ", columns.Select(c => $"\"{c.Name}\" {c.Type}"));
        await using (var create = new NpgsqlCommand($"DROP TABLE IF EXISTS {table}; CREATE TEMP TABLE {table} ({definition})", this.Postgres))
        {
            await create.ExecuteNonQueryAsync();
        }

        if (rows.Count == 0)
        {
            return;
        }

        string names = string.Join(", ", columns.Select(c => $"\"{c.Name}\""));
        await using NpgsqlBinaryImporter import = await this.Postgres.BeginBinaryImportAsync($"COPY {table} ({names}) FROM STDIN (FORMAT BINARY)");
        foreach (object?[] row in rows)
        {
            await import.StartRowAsync();
            for (int i = 0; i < row.Length; i++)
            {
                if (row[i] is null)
                {
                    await import.WriteNullAsync();
                }
                else
                {
                    await import.WriteAsync(row[i], types[i].PostgresType);
                }
            }
        }

        await import.CompleteAsync();
    }

    private async Task ExecuteAsync(
        List<List<Token>> statements,
        IReadOnlyDictionary<string, (object? Value, NpgsqlDbType Type)> variables,
        IReadOnlyDictionary<string, string> tables,
        TdsWriter writer,
        byte doneToken)
    {
        foreach (List<Token> statement in statements)
        {
            PgStatement? translated = TSqlTranslator.Translate(statement, tables, this.rowCount);
            if (translated is null)
            {
                continue;
            }

            await using var command = new NpgsqlCommand(translated.Sql, this.Postgres);
            foreach (string variable in translated.Variables)
            {
                if (!variables.TryGetValue(variable, out (object? Value, NpgsqlDbType Type) bound))
                {
                    throw new InvalidOperationException($"Must declare the scalar variable \"{variable}\".");
                }

                command.Parameters.Add(new NpgsqlParameter { Value = bound.Value ?? DBNull.Value, NpgsqlDbType = bound.Type });
            }

            await using NpgsqlDataReader reader = await command.ExecuteReaderAsync();
            if (reader.FieldCount > 0)
            {
                var columns = new List<(string, Type)>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    columns.Add((reader.GetName(i), reader.GetFieldType(i)));
                }

                writer.ColumnMetadata(columns);
                long rows = 0;
                while (await reader.ReadAsync())
                {
                    var values = new object?[reader.FieldCount];
                    reader.GetValues(values!);
                    writer.Row(values, columns);
                    rows++;
                }

                this.rowCount = rows;
                writer.Done(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, rows, select: true);
            }
            else
            {
                await reader.CloseAsync();
                this.rowCount = Math.Max(0, reader.RecordsAffected);
                writer.Done(doneToken, reader.RecordsAffected >= 0 ? (ushort)(TdsWriter.DoneMore | TdsWriter.DoneCount) : TdsWriter.DoneMore, this.rowCount);
            }
        }
    }

    private async Task TransactionAsync(byte[] payload, TdsWriter writer)
    {
        var reader = new TdsReader(payload);
        reader.SkipAllHeaders();
        // Only begin, commit and rollback requests are taken, and other request types fail. The
        // isolation level and transaction name carried by a begin request are ignored, and the
        // descriptor is a counter kept per session.
        int request = reader.UShort();
        string sql = request switch
        {
            5 => "BEGIN",
            7 => "COMMIT",
            8 => "ROLLBACK",
            _ => throw new NotSupportedException($"The stand-in does not take transaction requests of type {request}."),
        };

        await using (var command = new NpgsqlCommand(sql, this.Postgres))
        {
            await command.ExecuteNonQueryAsync();
        }

        byte[] descriptor = BitConverter.GetBytes(request == 5 ? ++this.transactionId : this.transactionId);
        if (request == 5)
        {
            writer.EnvChange(8, descriptor, []);
        }
        else
        {
            writer.EnvChange(request == 7 ? (byte)9 : (byte)10, [], descriptor);
        }

        writer.Done(DoneToken, 0, 0);
    }

    private static void WriteError(TdsWriter writer, Exception exception)
    {
        // Only a unique violation keeps a SQL Server error number (2627); every other failure is
        // reported as 50000, whereas SQL Server gives each error its own number.
        int number = exception is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } ? 2627 : 50000;
        writer.Error(number, exception.Message);
    }

    private async Task<(byte type, byte[] payload)?> ReadMessageAsync(CancellationToken cancellationToken)
    {
        var payload = new MemoryStream();
        byte[] header = new byte[8];
        while (true)
        {
            if (!await this.ReadExactlyAsync(header, cancellationToken))
            {
                return null;
            }

            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
            byte[] body = new byte[length];
            if (!await this.ReadExactlyAsync(body, cancellationToken))
            {
                return null;
            }

            payload.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], payload.ToArray());
            }
        }
    }

    private async Task<bool> ReadExactlyAsync(byte[] buffer, CancellationToken cancellationToken)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int count = await this.stream.ReadAsync(buffer.AsMemory(read), cancellationToken);
            if (count == 0)
            {
                return false;
            }

            read += count;
        }

        return true;
    }

    private async Task SendAsync(byte[] response, CancellationToken cancellationToken)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(PacketSize - 8, response.Length - offset);
            bool last = offset + length >= response.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = last ? (byte)0x01 : (byte)0x00;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(length + 8));
            // The SPID in the packet header is the same fixed value for every session, unlike SQL
            // Server, which sends each session's own SPID.
            packet[5] = 0x33;
            packet[6] = packetId++;
            Array.Copy(response, offset, packet, 8, length);
            await this.stream.WriteAsync(packet, cancellationToken);
            offset += length;
        }
        while (offset < response.Length);
    }
}
