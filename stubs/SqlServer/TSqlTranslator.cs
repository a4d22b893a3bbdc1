// Stand-in for SQL Server: translates the T-SQL that the library, EF Core and the schema send
// into PostgreSQL, and no more.
namespace SqlServerStandIn;

using System.Text;

/// <summary>
/// A token of T-SQL text.
/// </summary>
internal sealed record Token(TokenKind Kind, string Text)
{
    public bool Is(string word) => this.Kind == TokenKind.Word && this.Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    public bool IsPunct(string text) => this.Kind == TokenKind.Punct && this.Text == text;
}

internal enum TokenKind
{
    Space,
    Word,
    Quoted,
    String,
    Number,
    Variable,
    Punct,
}

/// <summary>
/// One PostgreSQL statement translated from T-SQL, with the T-SQL variables it reads in the order
/// of its positional parameters.
/// </summary>
internal sealed record PgStatement(string Sql, IReadOnlyList<string> Variables);

/// <summary>
/// Translates T-SQL into PostgreSQL.
/// </summary>
internal static class TSqlTranslator
{
    private static readonly HashSet<string> EndOfOutput = new(StringComparer.OrdinalIgnoreCase) { "VALUES", "SELECT", "WHERE", "DEFAULT", "FROM" };

    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < sql.Length && char.IsWhiteSpace(sql[i]))
                {
                    i++;
                }

                tokens.Add(new Token(TokenKind.Space, " "));
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n')
                {
                    i++;
                }

                tokens.Add(new Token(TokenKind.Space, " "));
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal) + 2;
                tokens.Add(new Token(TokenKind.Space, " "));
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                var name = new StringBuilder();
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == close)
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == close)
                        {
                            name.Append(close);
                            i += 2;
                            continue;
                        }

                        break;
                    }

                    name.Append(sql[i++]);
                }

                i++;
                tokens.Add(new Token(TokenKind.Quoted, name.ToString()));
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
            {
                i += c == '\'' ? 1 : 2;
                var text = new StringBuilder();
                while (i < sql.Length)
                {
                    if (sql[i] == '\'')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '\'')
                        {
                            text.Append('\'');
                            i += 2;
                            continue;
                        }

                        break;
                    }

                    text.Append(sql[i++]);
                }

                i++;
                tokens.Add(new Token(TokenKind.String, text.ToString()));
            }
            else if (c == '@')
            {
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$'))
                {
                    i++;
                }

                tokens.Add(new Token(TokenKind.Variable, sql[start..i]));
            }
            else if (char.IsDigit(c))
            {
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.' || sql[i] == 'e' || sql[i] == 'E'))
                {
                    i++;
                }

                tokens.Add(new Token(TokenKind.Number, sql[start..i]));
            }
            else if (char.IsLetter(c) || c == '_' || c == '#')
            {
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '#' or '$'))
                {
                    i++;
                }

                tokens.Add(new Token(TokenKind.Word, sql[start..i]));
            }
            else
            {
                i++;
                if (i < sql.Length && ((c is '<' or '>' or '!' && sql[i] == '=') || (c == '<' && sql[i] == '>')))
                {
                    i++;
                }

                tokens.Add(new Token(TokenKind.Punct, sql[start..i]));
            }
        }

        return tokens;
    }

    /// <summary>Splits tokens into statements at the semicolons outside parentheses.</summary>
    public static List<List<Token>> SplitStatements(List<Token> tokens)
    {
        // Statements are split only at semicolons; SQL Server needs none between most statements,
        // so two statements without one stay a single statement here.
        var statements = new List<List<Token>>();
        var current = new List<Token>();
        int depth = 0;
        foreach (Token token in tokens)
        {
            if (token.IsPunct("("))
            {
                depth++;
            }
            else if (token.IsPunct(")"))
            {
                depth--;
            }

            if (depth == 0 && token.IsPunct(";"))
            {
                AddStatement(statements, current);
                current = new List<Token>();
            }
            else
            {
                current.Add(token);
            }
        }

        AddStatement(statements, current);
        return statements;
    }

    /// <summary>
    /// Translates one statement. Returns null for a statement that PostgreSQL has no use for, such
    /// as SET NOCOUNT. <paramref name="tables"/> names the table-valued variables and the tables that
    /// hold them; <paramref name="rowCount"/> is the value of @@ROWCOUNT.
    /// </summary>
    public static PgStatement? Translate(List<Token> statement, IReadOnlyDictionary<string, string> tables, long rowCount)
    {
        List<Token> tokens = statement.Where(t => t.Kind != TokenKind.Space).ToList();
        // Every statement starting with SET is dropped. That includes SET @variable = ...
        // assignments, which SQL Server carries out.
        if (tokens.Count == 0 || tokens[0].Is("SET"))
        {
            return null;
        }

        // The savepoint that EF Core sets before a save inside a transaction of the caller's.
        if (tokens.Count == 3 && tokens[1].Is("TRANSACTION") && (tokens[0].Is("SAVE") || tokens[0].Is("ROLLBACK")))
        {
            string savepoint = "\"" + tokens[2].Text.ToLowerInvariant() + "\"";
            return new PgStatement((tokens[0].Is("SAVE") ? "SAVEPOINT " : "ROLLBACK TO SAVEPOINT ") + savepoint, Array.Empty<string>());
        }

        // Dropping WITH (NOLOCK) makes these reads see only committed rows, as PostgreSQL has no
        // dirty reads, where SQL Server would read uncommitted data.
        RemoveNoLock(tokens);
        if (tokens[0].Is("DELETE") && tokens.Count > 1 && tokens[1].Is("TOP"))
        {
            tokens = DeleteTop(tokens);
        }

        MoveOutputToReturning(tokens);
        MoveTopToLimit(tokens);

        var variables = new List<string>();
        var sql = new StringBuilder();
        for (int i = 0; i < tokens.Count; i++)
        {
            Token token = tokens[i];
            string text;
            switch (token.Kind)
            {
                case TokenKind.Quoted:
                    text = "\"" + token.Text.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
                    break;
                case TokenKind.String:
                    text = "'" + token.Text.Replace("'", "''") + "'";
                    break;
                case TokenKind.Variable when token.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase):
                    text = rowCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case TokenKind.Variable when tables.TryGetValue(token.Text, out string? table):
                    text = table;
                    break;
                case TokenKind.Variable:
                    {
                        int index = variables.FindIndex(v => v.Equals(token.Text, StringComparison.OrdinalIgnoreCase));
                        if (index < 0)
                        {
                            variables.Add(token.Text);
                            index = variables.Count - 1;
                        }

                        text = "$" + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    }

                case TokenKind.Word:
                    text = TranslateWord(tokens, ref i);
                    break;
                default:
                    text = token.Text;
                    break;
            }

            if (text.Length > 0)
            {
                sql.Append(text).Append(' ');
            }
        }

        return new PgStatement(sql.ToString(), variables);
    }

    /// <summary>Translates the types of T-SQL column and parameter definitions.</summary>
    public static string TranslateType(List<Token> tokens, ref int i)
    {
        string word = tokens[i].Text.ToUpperInvariant();
        bool hasLength = i + 1 < tokens.Count && tokens[i + 1].IsPunct("(");
        string? length = hasLength ? tokens[i + 2].Text : null;
        // These types differ from SQL Server. TINYINT accepts values outside 0 to 255, REAL and
        // FLOAT(n) are always double precision, and CHAR and NCHAR become varchar without space
        // padding. DATETIME keeps microseconds instead of rounding to about 3 ms.
        string? type = word switch
        {
            "INT" or "INTEGER" => "integer",
            "BIGINT" => "bigint",
            "TINYINT" or "SMALLINT" => "smallint",
            "BIT" => "boolean",
            "FLOAT" or "REAL" => "double precision",
            "DATETIME2" or "DATETIME" => "timestamp",
            "UNIQUEIDENTIFIER" => "uuid",
            "VARBINARY" or "BINARY" => "bytea",
            "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" => hasLength && !length!.Equals("MAX", StringComparison.OrdinalIgnoreCase) ? $"varchar({length})" : "text",
            _ => null,
        };
        if (type is null)
        {
            return tokens[i].Text;
        }

        if (hasLength)
        {
            i += 3;
        }

        return type;
    }

    private static string TranslateWord(List<Token> tokens, ref int i)
    {
        Token token = tokens[i];
        Token? next = i + 1 < tokens.Count ? tokens[i + 1] : null;
        if (token.Is("ISNULL"))
        {
            QuoteNumericDefault(tokens, i + 1);
            return "COALESCE";
        }

        if (token.Is("CROSS") && next is not null && next.Is("APPLY"))
        {
            i++;
            return "CROSS JOIN LATERAL";
        }

        if (token.Is("IDENTITY"))
        {
            if (next is not null && next.IsPunct("("))
            {
                while (!tokens[i].IsPunct(")"))
                {
                    i++;
                }
            }

            // The seed and increment are dropped, so numbering starts at 1 and steps by 1. BY
            // DEFAULT also accepts explicit values, which SQL Server refuses unless
            // IDENTITY_INSERT is on.
            return "GENERATED BY DEFAULT AS IDENTITY";
        }

        if (token.Is("CLUSTERED") || token.Is("NONCLUSTERED"))
        {
            return string.Empty;
        }

        return TranslateType(tokens, ref i);
    }

    private static void QuoteNumericDefault(List<Token> tokens, int open)
    {
        int depth = 0;
        for (int i = open; i < tokens.Count; i++)
        {
            if (tokens[i].IsPunct("("))
            {
                depth++;
            }
            else if (tokens[i].IsPunct(")"))
            {
                depth--;
                if (depth == 0)
                {
                    return;
                }
            }
            else if (depth == 1 && tokens[i].IsPunct(",") && tokens[i + 1].Kind == TokenKind.Number && tokens[i + 2].IsPunct(")"))
            {
                tokens[i + 1] = new Token(TokenKind.String, tokens[i + 1].Text);
                return;
            }
        }
    }

    private static void RemoveNoLock(List<Token> tokens)
    {
        for (int i = 0; i + 3 < tokens.Count; i++)
        {
            if (tokens[i].Is("WITH") && tokens[i + 1].IsPunct("(") && tokens[i + 2].Is("NOLOCK") && tokens[i + 3].IsPunct(")"))
            {
                tokens.RemoveRange(i, 4);
            }
        }
    }

    /// <summary>DELETE TOP (n) FROM t WHERE c becomes a delete of the first n rows of t matching c.</summary>
    private static List<Token> DeleteTop(List<Token> tokens)
    {
        int i = 2;
        List<Token> count = ReadTopCount(tokens, ref i);
        if (tokens[i].Is("FROM"))
        {
            i++;
        }

        int where = tokens.FindIndex(i, t => t.Is("WHERE"));
        List<Token> table = tokens.GetRange(i, (where < 0 ? tokens.Count : where) - i);
        List<Token> condition = where < 0 ? [] : tokens.GetRange(where, tokens.Count - where);

        var result = new List<Token> { new(TokenKind.Word, "DELETE"), new(TokenKind.Word, "FROM") };
        result.AddRange(table);
        result.Add(new Token(TokenKind.Word, "WHERE ctid IN (SELECT ctid FROM"));
        result.AddRange(table);
        result.AddRange(condition);
        result.Add(new Token(TokenKind.Word, "LIMIT"));
        result.AddRange(count);
        result.Add(new Token(TokenKind.Punct, ")"));
        return result;
    }

    private static List<Token> ReadTopCount(List<Token> tokens, ref int i)
    {
        if (!tokens[i].IsPunct("("))
        {
            return [tokens[i++]];
        }

        int close = i;
        int depth = 0;
        do
        {
            depth += tokens[close].IsPunct("(") ? 1 : tokens[close].IsPunct(")") ? -1 : 0;
            close++;
        }
        while (depth > 0);

        List<Token> count = tokens.GetRange(i, close - i);
        i = close;
        return count;
    }

    /// <summary>SELECT TOP n ... becomes SELECT ... LIMIT n, at the end of the same query.</summary>
    private static void MoveTopToLimit(List<Token> tokens)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            if (!tokens[i].Is("TOP") || i == 0 || !(tokens[i - 1].Is("SELECT") || tokens[i - 1].Is("DISTINCT")))
            {
                continue;
            }

            int end = i + 1;
            List<Token> count = ReadTopCount(tokens, ref end);
            tokens.RemoveRange(i, end - i);

            int depth = 0;
            int position = i;
            for (; position < tokens.Count; position++)
            {
                if (tokens[position].IsPunct("("))
                {
                    depth++;
                }
                else if (tokens[position].IsPunct(")"))
                {
                    if (depth == 0)
                    {
                        break;
                    }

                    depth--;
                }
                else if (depth == 0 && (tokens[position].IsPunct(";") || tokens[position].Is("UNION")))
                {
                    break;
                }
            }

            tokens.Insert(position, new Token(TokenKind.Word, "LIMIT"));
            tokens.InsertRange(position + 1, count);
        }
    }

    /// <summary>OUTPUT INSERTED.x (or OUTPUT 1) becomes RETURNING x at the end of the statement.</summary>
    private static void MoveOutputToReturning(List<Token> tokens)
    {
        int output = tokens.FindIndex(t => t.Is("OUTPUT"));
        if (output < 0 || !(tokens[0].Is("INSERT") || tokens[0].Is("UPDATE") || tokens[0].Is("DELETE")))
        {
            return;
        }

        int end = output + 1;
        while (end < tokens.Count && !(tokens[end].Kind == TokenKind.Word && EndOfOutput.Contains(tokens[end].Text)))
        {
            end++;
        }

        var returned = new List<Token>();
        for (int i = output + 1; i < end; i++)
        {
            if ((tokens[i].Is("INSERTED") || tokens[i].Is("DELETED")) && tokens[i + 1].IsPunct("."))
            {
                i++;
                continue;
            }

            returned.Add(tokens[i]);
        }

        tokens.RemoveRange(output, end - output);
        // Once the INSERTED. and DELETED. prefixes are stripped, an UPDATE returns the new values
        // for both, while SQL Server's DELETED holds the values from before the update.
        tokens.Add(new Token(TokenKind.Word, "RETURNING"));
        tokens.AddRange(returned);
    }

    private static void AddStatement(List<List<Token>> statements, List<Token> statement)
    {
        if (statement.Any(t => t.Kind != TokenKind.Space))
        {
            statements.Add(statement);
        }
    }
}
