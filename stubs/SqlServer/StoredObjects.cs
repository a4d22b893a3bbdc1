// Stand-in for SQL Server: keeps the procedures and table types that CREATE PROCEDURE and CREATE
// TYPE ... AS TABLE define in PostgreSQL tables, so that they outlive the stand-in, and parses them.
namespace SqlServerStandIn;

using Npgsql;
using NpgsqlTypes;

/// <summary>A parameter of a stored procedure.</summary>
internal sealed record ProcedureParameter(string Name, string TypeName, NpgsqlDbType Type, bool HasDefault, object? Default, bool IsTable);

/// <summary>A stored procedure: its parameters and the statements of its body.</summary>
internal sealed record Procedure(string Name, IReadOnlyList<ProcedureParameter> Parameters, List<List<Token>> Body);

/// <summary>
/// The procedures and table types kept in PostgreSQL.
/// </summary>
internal static class StoredObjects
{
    private const string CreateCatalog =
        "CREATE TABLE IF NOT EXISTS tds_procedure (name text PRIMARY KEY, definition text NOT NULL);" +
        "CREATE TABLE IF NOT EXISTS tds_table_type (name text PRIMARY KEY, definition text NOT NULL);";

    private static readonly SemaphoreSlim CatalogLock = new(1, 1);

    public static async Task EnsureCatalogAsync(NpgsqlConnection connection)
    {
        await CatalogLock.WaitAsync();
        try
        {
            await using var command = new NpgsqlCommand(CreateCatalog, connection);
            await command.ExecuteNonQueryAsync();
        }
        finally
        {
            CatalogLock.Release();
        }
    }

    /// <summary>Stores a CREATE PROCEDURE or CREATE TYPE ... AS TABLE batch; false for any other batch.</summary>
    public static async Task<bool> TryStoreAsync(NpgsqlConnection connection, string batch, List<Token> tokens)
    {
        List<Token> words = tokens.Where(t => t.Kind != TokenKind.Space).ToList();
        if (words.Count < 3 || !words[0].Is("CREATE"))
        {
            return false;
        }

        string table;
        if (words[1].Is("PROCEDURE") || words[1].Is("PROC"))
        {
            table = "tds_procedure";
        }
        else if (words[1].Is("TYPE") && words.Any(w => w.Is("TABLE")))
        {
            table = "tds_table_type";
        }
        else
        {
            return false;
        }

        int index = 2;
        // Only the last part of a qualified name is kept, so dbo.x and another schema's x share
        // one entry here, while SQL Server keeps them apart per schema.
        string name = ReadName(words, ref index);
        // An existing name is overwritten with the new definition, whereas SQL Server rejects a
        // CREATE PROCEDURE or CREATE TYPE whose name already exists.
        await using var command = new NpgsqlCommand(
            $"INSERT INTO {table} (name, definition) VALUES ($1, $2) ON CONFLICT (name) DO UPDATE SET definition = EXCLUDED.definition",
            connection);
        command.Parameters.Add(new NpgsqlParameter { Value = name });
        command.Parameters.Add(new NpgsqlParameter { Value = batch });
        await command.ExecuteNonQueryAsync();
        return true;
    }

    public static async Task<Procedure> LoadProcedureAsync(NpgsqlConnection connection, string name)
    {
        string definition = await LoadAsync(connection, "tds_procedure", name)
            ?? throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
        List<Token> words = TSqlTranslator.Tokenize(definition).Where(t => t.Kind != TokenKind.Space).ToList();
        int index = 2;
        ReadName(words, ref index);

        var parameters = new List<ProcedureParameter>();
        int depth = 0;
        while (!(depth == 0 && words[index].Is("AS")))
        {
            Token token = words[index];
            if (token.IsPunct("("))
            {
                depth++;
            }
            else if (token.IsPunct(")"))
            {
                depth--;
            }
            else if (token.Kind == TokenKind.Variable)
            {
                int position = index + 1;
                int typePosition = position;
                string typeName = ReadName(words, ref position);
                string pgType = TSqlTranslator.TranslateType(words, ref typePosition);
                position = Math.Max(position, typePosition) + 1;
                bool hasDefault = false;
                bool isTable = false;
                object? value = null;
                while (!words[position].IsPunct(",") && !words[position].IsPunct(")") && !words[position].Is("AS"))
                {
                    if (words[position].IsPunct("="))
                    {
                        hasDefault = true;
                        Token literal = words[++position];
                        value = literal.Is("NULL") ? null : literal.Kind == TokenKind.Number ? decimal.Parse(literal.Text, System.Globalization.CultureInfo.InvariantCulture) : literal.Text;
                    }

                    isTable |= words[position].Is("READONLY");
                    position++;
                }

                index = position - 1;
                parameters.Add(new ProcedureParameter(token.Text, typeName, ToNpgsqlType(pgType), hasDefault, value, isTable));
            }

            index++;
        }

        List<Token> body = words.Skip(index + 1).ToList();
        if (body.Count > 0 && body[0].Is("BEGIN") && body[^1].Is("END"))
        {
            body = body.GetRange(1, body.Count - 2);
        }

        return new Procedure(name, parameters, TSqlTranslator.SplitStatements(body));
    }

    /// <summary>Gets the columns of a table type as PostgreSQL column definitions.</summary>
    public static async Task<List<(string Name, string Type)>> LoadTableTypeAsync(NpgsqlConnection connection, string name)
    {
        string definition = await LoadAsync(connection, "tds_table_type", name)
            ?? throw new InvalidOperationException($"Could not find table type '{name}'.");
        List<Token> words = TSqlTranslator.Tokenize(definition).Where(t => t.Kind != TokenKind.Space).ToList();
        int index = words.FindIndex(w => w.IsPunct("(")) + 1;
        var columns = new List<(string Name, string Type)>();
        while (index < words.Count && !words[index].IsPunct(")"))
        {
            string column = words[index++].Text.ToLowerInvariant();
            string type = TSqlTranslator.TranslateType(words, ref index);
            columns.Add((column, type));
            index++;
            int depth = 0;
            while (index < words.Count && !(depth == 0 && (words[index].IsPunct(",") || words[index].IsPunct(")"))))
            {
                depth += words[index].IsPunct("(") ? 1 : words[index].IsPunct(")") ? -1 : 0;
                index++;
            }

            if (index < words.Count && words[index].IsPunct(","))
            {
                index++;
            }
        }

        return columns;
    }

    /// <summary>Gets the last part of a possibly schema-qualified name, in lower case.</summary>
    public static string ReadName(List<Token> words, ref int index)
    {
        string name = words[index].Text;
        while (index + 2 < words.Count && words[index + 1].IsPunct(".") && words[index + 2].Kind is TokenKind.Word or TokenKind.Quoted)
        {
            index += 2;
            name = words[index].Text;
        }

        return name.ToLowerInvariant();
    }

    private static NpgsqlDbType ToNpgsqlType(string pgType) => pgType switch
    {
        "integer" => NpgsqlDbType.Integer,
        "bigint" => NpgsqlDbType.Bigint,
        "smallint" => NpgsqlDbType.Smallint,
        "boolean" => NpgsqlDbType.Boolean,
        "double precision" => NpgsqlDbType.Double,
        "timestamp" => NpgsqlDbType.Timestamp,
        "uuid" => NpgsqlDbType.Uuid,
        "bytea" => NpgsqlDbType.Bytea,
        _ => NpgsqlDbType.Text,
    };

    private static async Task<string?> LoadAsync(NpgsqlConnection connection, string table, string name)
    {
        await using var command = new NpgsqlCommand($"SELECT definition FROM {table} WHERE name = $1", connection);
        command.Parameters.Add(new NpgsqlParameter { Value = name.ToLowerInvariant() });
        return (string?)await command.ExecuteScalarAsync();
    }
}
