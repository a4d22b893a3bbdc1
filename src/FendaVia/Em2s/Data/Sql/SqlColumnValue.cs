namespace FendaVia.Em2s.Data.Sql;

using System.Data;

/// <summary>
/// A column paired with the value written to it or compared with it.
/// </summary>
public sealed class SqlColumnValue
{
    /// <summary>Initializes a new instance of the <see cref="SqlColumnValue"/> class.</summary>
    public SqlColumnValue(string column, DbType type, object? value)
    {
        ValidationHelper.IsNotNullOrWhiteSpace(column, nameof(column));

        this.Column = column;
        this.Type = type;
        this.Value = value;
    }

    /// <summary>Gets the column name.</summary>
    public string Column { get; }

    /// <summary>Gets the type of the value.</summary>
    public DbType Type { get; }

    /// <summary>Gets the value; null stands for a database null.</summary>
    public object? Value { get; }
}
