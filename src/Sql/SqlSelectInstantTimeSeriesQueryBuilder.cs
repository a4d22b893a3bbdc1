using FendaVia.Em2s.Data.Sql;
using System.Data;
using System.Data.Common;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represents an instant time series query builder.
/// </summary>
internal sealed class SqlSelectInstantTimeSeriesQueryBuilder : IDisposable
{
    /// <summary>
    /// SQL instant data sample alias.
    /// </summary>
    private const string InstantTimeSeriesDataSampleAlias = "InstantTimeSeriesDataSample";

    private readonly SqlDataSampleTableDescription table;

    private SqlCommandBuilder? commandBuilder;

    /// <summary>
    /// Initializes an instance of SqlSelectInstantTimeSeriesQueryBuilder.
    /// </summary>
    /// <param name="provider">Database provider.</param>
    /// <param name="table">Database table used to query data samples.</param>
    private SqlSelectInstantTimeSeriesQueryBuilder(DbProviderFactory provider, SqlDataSampleTableDescription table)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNull(table, nameof(table));
        this.table = table;
        this.commandBuilder = new SqlCommandBuilder(provider);
    }

    /// <summary>
    /// Build a command used to execute the query.
    /// </summary>
    /// <param name="provider">Database provider instance.</param>
    /// <param name="tables">Database tables information.</param>
    /// <param name="query">Time series query definition.</param>
    /// <param name="instanceId">Instance identifier.</param>
    public static SqlTimeSeriesQuery Build(DbProviderFactory provider, SqlDataSampleTableSetDescription tables, InstantTimeSeriesQuery query, int instanceId)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNull(query, nameof(query));
        ValidationHelper.IsValidId(instanceId, nameof(instanceId));

        using SqlSelectInstantTimeSeriesQueryBuilder queryBuilder = new SqlSelectInstantTimeSeriesQueryBuilder(provider, tables.DataSamples);

        // Build CTE part.
        if (query.IncludeRecordByStatus)
        {
            queryBuilder.commandBuilder!.WriteKeyword("WITH");
            queryBuilder.commandBuilder.WriteTable(InstantTimeSeriesDataSampleAlias);
            queryBuilder.commandBuilder.WriteKeyword("AS");
            queryBuilder.commandBuilder.WriteLine();
            queryBuilder.commandBuilder.WriteOpenParenthesis();
            queryBuilder.commandBuilder.WriteLine();
            // The indent opened here is closed after the ORDER BY clause, so the inner query is
            // nested inside the parentheses.
            queryBuilder.commandBuilder.Indent();
        }

        // Build each part of the query.
        queryBuilder.BuildSelectClause(query);
        queryBuilder.BuildFromClause();
        queryBuilder.BuildWhereClause(query, instanceId);
        queryBuilder.BuildOrderByClause(query);

        // Build final query part to select data samples and either record by status informations from the CTE.
        if (query.IncludeRecordByStatus)
        {
            queryBuilder.commandBuilder!.Unindent();
            queryBuilder.commandBuilder.WriteCloseParenthesis();
            queryBuilder.commandBuilder.WriteLine();
            queryBuilder.commandBuilder.WriteKeyword("SELECT");
            queryBuilder.commandBuilder.WriteLine();
            queryBuilder.commandBuilder.Indent();

            // Build select data sample part.
            SqlTimeSeriesQueryBuilderHelper.BuildSelectColumns(queryBuilder.commandBuilder, tables.DataSamples, query, InstantTimeSeriesDataSampleAlias);
            queryBuilder.commandBuilder.WriteColumnSeparator();
            queryBuilder.commandBuilder.WriteLine();

            // Build select record by status clause.
            SqlTimeSeriesQueryBuilderHelper.BuildSelectColumnsForRecordByStatus(queryBuilder.commandBuilder, tables.DataSamples, query);
            queryBuilder.commandBuilder.Unindent();
            queryBuilder.commandBuilder!.WriteLine();
            // BuildCteFromClause leaves one indent level open at its end.
            queryBuilder.BuildCteFromClause();
        }

        return new SqlTimeSeriesQuery(queryBuilder.commandBuilder!.Build(), tables.DataSamples);
    }

    /// <summary>
    /// Releases ressources attached to SqlSelectInstantTimeSeriesQueryBuilder instance.
    /// </summary>
    public void Dispose()
    {
        if (commandBuilder != null)
        {
            commandBuilder.Dispose();
            commandBuilder = null;
        }
    }

    /// <summary>
    /// Build query "SELECT" clause.
    /// </summary>
    /// <param name="query">A query to build.</param>
    private void BuildSelectClause(InstantTimeSeriesQuery query)
    {
        commandBuilder!.WriteKeyword("SELECT");
        commandBuilder.WriteKeyword("TOP");
        // DataSampleCount limits the rows. Together with the time bound and the sort order, this
        // returns the N samples closest to Time on the requested side.
        commandBuilder.Write(query.DataSampleCount);
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        // The instance id is only selected for the CTE, because the outer join needs it from the
        // alias.
        if (query.IncludeRecordByStatus)
        {
            commandBuilder.WriteColumn(this.table.InstanceIdColumn, this.table.Name);
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();
        }

        SqlTimeSeriesQueryBuilderHelper.BuildSelectColumns(commandBuilder, this.table, query, this.table.Name);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
    }

    /// <summary>
    /// Build query "FROM" clause.
    /// </summary>
    private void BuildFromClause()
    {
        commandBuilder!.WriteLine("FROM");
        commandBuilder.Indent();
        commandBuilder.WriteTable(this.table.Name);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
    }

    /// <summary>
    /// Build query "WHERE" clause.
    /// </summary>
    /// <param name="query">Query to build.</param>
    /// <param name="instanceId">Instance identifier.</param>
    private void BuildWhereClause(InstantTimeSeriesQuery query, int instanceId)
    {
        commandBuilder!.WriteLine("WHERE");
        commandBuilder.Indent();
        SqlTimeSeriesQueryBuilderHelper.BuildInstanceCriteria(commandBuilder, this.table, instanceId);
        commandBuilder.WriteOperator("AND");
        commandBuilder.WriteColumn(this.table.TimeColumn, this.table.Name);
        // Time itself is included on both sides. AfterTime false searches at or before it, and
        // true at or after it.
        if (query.AfterTime == false)
        {
            commandBuilder.WriteOperator("<=");
        }
        else
        {
            commandBuilder.WriteOperator(">=");
        }

        commandBuilder.WriteParameter("time", DbType.DateTime2, query.Time);
        commandBuilder.WriteLine();

        SqlTimeSeriesQueryBuilderHelper.BuildCommonCriteria(commandBuilder, this.table, query);
        commandBuilder.Unindent();
    }

    /// <summary>
    /// Build "ORDER BY" clause from query.
    /// </summary>
    /// <param name="query">Query to build order by clause from.</param>
    private void BuildOrderByClause(InstantTimeSeriesQuery query)
    {
        // The order must match the comparison, so TOP picks the closest samples. After the time it
        // sorts ascending, before the time it sorts descending, so earlier results come newest
        // first.
        string order = (query.AfterTime) ? "ASC" : "DESC";
        commandBuilder!.WriteLine("ORDER BY");
        commandBuilder.Indent();
        commandBuilder.WriteColumn(this.table.TimeColumn, this.table.Name);
        commandBuilder.WriteKeyword(order);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
    }

    /// <summary>
    /// Build FROM part of query to join with record by status informatiomns.
    /// </summary>
    private void BuildCteFromClause()
    {
        commandBuilder!.WriteKeyword("FROM");
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.Indent();
        commandBuilder.WriteTable(InstantTimeSeriesDataSampleAlias);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
        // A LEFT join keeps samples that have no matching status record, and their status columns
        // come back null.
        commandBuilder.WriteKeyword("LEFT OUTER");
        commandBuilder.WriteKeyword("JOIN");
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.WriteTable(this.table.RecordByStatus.Name);
        commandBuilder.WriteSpace();
        commandBuilder.WriteKeyword("ON");
        // The status row must match on both instance id and time.
        commandBuilder.WriteOpenParenthesis();
        commandBuilder.WriteColumn(this.table.InstanceIdColumn, InstantTimeSeriesDataSampleAlias);
        commandBuilder.WriteOperator("=");
        commandBuilder.WriteColumn(this.table.RecordByStatus.InstanceIdColumn, this.table.RecordByStatus.Name);
        commandBuilder.WriteOperator("AND");
        commandBuilder.WriteColumn(this.table.TimeColumn, InstantTimeSeriesDataSampleAlias);
        commandBuilder.WriteOperator("=");
        commandBuilder.WriteColumn(this.table.RecordByStatus.TimeColumn, this.table.RecordByStatus.Name);
        commandBuilder.WriteCloseParenthesis();
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
        commandBuilder.Indent();
    }
}
