namespace FendaVia.Em2s.Data.Sql;

using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;

/// <summary>
/// Writes the text of a T-SQL command token by token and collects its parameters.
/// </summary>
public sealed class SqlCommandBuilder : IDisposable
{
    private readonly DbProviderFactory provider;
    private readonly StringBuilder text = new();
    private readonly Dictionary<string, DbParameter> parameters = new(StringComparer.OrdinalIgnoreCase);
    private int indentLevel;
    private bool atLineStart = true;

    /// <summary>Initializes a new instance of the <see cref="SqlCommandBuilder"/> class.</summary>
    public SqlCommandBuilder(DbProviderFactory provider)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        this.provider = provider;
    }

    /// <summary>Writes a keyword.</summary>
    public void WriteKeyword(string keyword) => this.Write(keyword);

    /// <summary>Writes an operator.</summary>
    public void WriteOperator(string @operator) => this.Write(@operator);

    /// <summary>Ends the current line.</summary>
    public void WriteLine()
    {
        this.text.AppendLine();
        this.atLineStart = true;
    }

    /// <summary>Writes <paramref name="value"/> and ends the line.</summary>
    public void WriteLine(string value)
    {
        this.Write(value);
        this.WriteLine();
    }

    /// <summary>Indents the following lines one level more.</summary>
    public void Indent() => this.indentLevel++;

    /// <summary>Indents the following lines one level less, never below zero.</summary>
    public void Unindent() => this.indentLevel = Math.Max(0, this.indentLevel - 1);

    /// <summary>Writes a column, optionally qualified by a table and followed by an alias.</summary>
    public void WriteColumn(string column, string? table = null, string? alias = null)
    {
        this.Write(table is null ? Quote(column) : Quote(table) + "." + Quote(column));
        this.WriteAlias(alias);
    }

    /// <summary>Writes a column that reads as <paramref name="defaultValue"/> where it is null.</summary>
    public void WriteColumnWithDefaultValue(string column, string table, string? alias = null, string defaultValue = "0")
    {
        this.Write("ISNULL(" + Quote(table) + "." + Quote(column) + ", " + defaultValue + ")");
        this.WriteAlias(alias);
    }

    /// <summary>Writes the separator between two columns.</summary>
    public void WriteColumnSeparator() => this.Append(",");

    /// <summary>Writes a table.</summary>
    public void WriteTable(string table) => this.Write(Quote(table));

    /// <summary>Writes a parameter reference; a name written twice is one parameter.</summary>
    public void WriteParameter(string name, DbType type, object? value)
    {
        ValidationHelper.IsNotNullOrWhiteSpace(name, nameof(name));

        if (!this.parameters.ContainsKey(name))
        {
            DbParameter parameter = this.provider.CreateParameter()!;
            parameter.ParameterName = "@" + name;
            parameter.DbType = type;
            parameter.Value = value ?? DBNull.Value;
            this.parameters.Add(name, parameter);
        }

        this.Write("@" + name);
    }

    /// <summary>Writes plain text.</summary>
    public void Write(string value)
    {
        if (!this.atLineStart && this.text.Length > 0 && !char.IsWhiteSpace(this.text[^1]) && this.text[^1] != '(' && !value.StartsWith(' '))
        {
            this.text.Append(' ');
        }

        this.Append(value);
    }

    /// <summary>Writes a number.</summary>
    public void Write(int value) => this.Write(value.ToString(CultureInfo.InvariantCulture));

    /// <summary>Writes a sort direction.</summary>
    public void Write(SortOrder sortOrder) => this.Write(sortOrder == SortOrder.Descending ? "DESC" : "ASC");

    /// <summary>Writes a space.</summary>
    public void WriteSpace() => this.Append(" ");

    /// <summary>Writes an opening parenthesis.</summary>
    public void WriteOpenParenthesis() => this.Write("(");

    /// <summary>Writes a closing parenthesis.</summary>
    public void WriteCloseParenthesis() => this.Write(")");

    /// <summary>Creates the command holding the written text and parameters.</summary>
    public DbCommand Build()
    {
        DbCommand command = this.provider.CreateCommand()!;
        command.CommandText = this.text.ToString();
        command.Parameters.AddRange(this.parameters.Values.ToArray());
        return command;
    }

    /// <summary>Releases the collected text and parameters.</summary>
    public void Dispose()
    {
        this.text.Clear();
        this.parameters.Clear();
    }

    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    private void WriteAlias(string? alias)
    {
        if (alias is not null)
        {
            this.Write("AS " + Quote(alias));
        }
    }

    private void Append(string value)
    {
        if (this.atLineStart)
        {
            this.text.Append(' ', this.indentLevel * 4);
            this.atLineStart = false;
        }

        this.text.Append(value);
    }
}
