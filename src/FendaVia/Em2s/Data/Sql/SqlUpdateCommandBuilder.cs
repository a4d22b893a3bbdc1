namespace FendaVia.Em2s.Data.Sql;

using System.Data.Common;

/// <summary>
/// Builds an UPDATE that sets <see cref="Values"/> on the rows matching every <see cref="Where"/> equality.
/// </summary>
public sealed class SqlUpdateCommandBuilder
{
    private const string WhereParameterPrefix = "where";

    private readonly string table;

    /// <summary>Initializes a new instance of the <see cref="SqlUpdateCommandBuilder"/> class.</summary>
    public SqlUpdateCommandBuilder(string table)
    {
        ValidationHelper.IsNotNullOrWhiteSpace(table, nameof(table));
        this.table = table;
    }

    /// <summary>Gets the values to set.</summary>
    public IList<SqlColumnValue> Values { get; } = new List<SqlColumnValue>();

    /// <summary>Gets the equalities that select the updated rows.</summary>
    public IList<SqlColumnValue> Where { get; } = new List<SqlColumnValue>();

    /// <summary>Builds the command.</summary>
    public DbCommand Build(DbProviderFactory provider)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsGreaterThan(this.Values.Count, 0, nameof(this.Values));

        using var builder = new SqlCommandBuilder(provider);
        builder.WriteKeyword("UPDATE");
        builder.WriteTable(this.table);
        builder.WriteKeyword("SET");
        for (int i = 0; i < this.Values.Count; i++)
        {
            if (i > 0)
            {
                builder.WriteColumnSeparator();
            }

            builder.WriteColumn(this.Values[i].Column);
            builder.WriteOperator("=");
            builder.WriteParameter(this.Values[i].Column, this.Values[i].Type, this.Values[i].Value);
        }

        for (int i = 0; i < this.Where.Count; i++)
        {
            builder.WriteLine();
            builder.WriteKeyword(i == 0 ? "WHERE" : "AND");
            builder.WriteColumn(this.Where[i].Column);
            builder.WriteOperator("=");
            builder.WriteParameter(WhereParameterPrefix + this.Where[i].Column, this.Where[i].Type, this.Where[i].Value);
        }

        return builder.Build();
    }
}
