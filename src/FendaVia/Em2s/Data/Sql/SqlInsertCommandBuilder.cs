/*
 * Builds a one-row INSERT for the table passed in, from the column values added to Values before
 * Build is called, so that the command's scalar is the row's id. In the plain form the id comes
 * back through OUTPUT INSERTED before VALUES. In the protected form, an INSERT ... SELECT runs
 * only WHERE NOT EXISTS a row in which every listed column equals its value. A second SELECT then
 * reads the id column under the same conditions, so an existing row's id is returned in place of a
 * new one. WriteValues and WriteWhere both write onto the one SqlCommandBuilder that Build
 * creates.
 */
namespace FendaVia.Em2s.Data.Sql;

using System.Data.Common;

/// <summary>
/// Builds an INSERT of one row whose command returns the id of that row.
/// </summary>
public sealed class SqlInsertCommandBuilder
{
    /// <summary>
    /// The table name has been checked as not blank in the constructor and is written through
    /// WriteTable wherever the table is named.
    /// </summary>
    private readonly string table;

    /// <summary>Initializes a new instance of the <see cref="SqlInsertCommandBuilder"/> class.</summary>
    public SqlInsertCommandBuilder(string table)
    {
        ValidationHelper.IsNotNullOrWhiteSpace(table, nameof(table));
        this.table = table;
    }

    /// <summary>Gets the values of the inserted row.</summary>
    public IList<SqlColumnValue> Values { get; } = new List<SqlColumnValue>();

    /// <summary>
    /// Builds the command. Its scalar is the <paramref name="idColumn"/> of the row; with
    /// <paramref name="protectInsertWithIfNotExists"/>, a row holding the same values is not
    /// inserted again and its id is returned.
    /// </summary>
    public DbCommand Build(DbProviderFactory provider, bool protectInsertWithIfNotExists, string idColumn)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNullOrWhiteSpace(idColumn, nameof(idColumn));
        // At least one value is required; an empty column list would give an INSERT with no
        // columns.
        ValidationHelper.IsGreaterThan(this.Values.Count, 0, nameof(this.Values));

        // The builder is disposed when Build returns, after builder.Build() has produced the
        // command.
        using var builder = new SqlCommandBuilder(provider);
        builder.WriteKeyword("INSERT INTO");
        builder.WriteTable(this.table);
        builder.WriteOpenParenthesis();
        for (int i = 0; i < this.Values.Count; i++)
        {
            if (i > 0)
            {
                builder.WriteColumnSeparator();
            }

            builder.WriteColumn(this.Values[i].Column);
        }

        builder.WriteCloseParenthesis();
        builder.WriteLine();
        if (protectInsertWithIfNotExists)
        {
            builder.WriteKeyword("SELECT");
            this.WriteValues(builder);
            builder.WriteLine();
            builder.WriteKeyword("WHERE NOT EXISTS");
            builder.WriteOpenParenthesis();
            builder.WriteKeyword("SELECT 1 FROM");
            builder.WriteTable(this.table);
            this.WriteWhere(builder);
            builder.WriteCloseParenthesis();
            // The protected form is two statements separated by semicolons: the conditional
            // insert, then the id lookup.
            builder.WriteLine(";");
            builder.WriteKeyword("SELECT");
            builder.WriteColumn(idColumn);
            builder.WriteKeyword("FROM");
            builder.WriteTable(this.table);
            // The lookup repeats the equality test of the NOT EXISTS check, so it finds the row
            // whether it was just inserted or was already there.
            this.WriteWhere(builder);
            builder.WriteLine(";");
        }
        else
        {
            builder.WriteKeyword("OUTPUT");
            // In T-SQL the OUTPUT clause must stand between the column list and VALUES, and it
            // returns the new row's id as a result set.
            builder.Write("INSERTED.[" + idColumn + "]");
            builder.WriteLine();
            builder.WriteKeyword("VALUES");
            builder.WriteOpenParenthesis();
            this.WriteValues(builder);
            builder.WriteCloseParenthesis();
            builder.WriteLine(";");
        }

        return builder.Build();
    }

    private void WriteValues(SqlCommandBuilder builder)
    {
        for (int i = 0; i < this.Values.Count; i++)
        {
            if (i > 0)
            {
                builder.WriteColumnSeparator();
            }

            // In the protected form each value is written as a parameter three times: once here
            // and once in each WHERE.
            builder.WriteParameter(this.Values[i].Column, this.Values[i].Type, this.Values[i].Value);
        }
    }

    private void WriteWhere(SqlCommandBuilder builder)
    {
        builder.WriteKeyword("WHERE");
        for (int i = 0; i < this.Values.Count; i++)
        {
            if (i > 0)
            {
                builder.WriteOperator("AND");
            }

            builder.WriteColumn(this.Values[i].Column);
            builder.WriteOperator("=");
            builder.WriteParameter(this.Values[i].Column, this.Values[i].Type, this.Values[i].Value);
        }
    }
}
