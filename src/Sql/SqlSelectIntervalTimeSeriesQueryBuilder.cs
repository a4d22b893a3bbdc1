using FendaVia.Em2s.Data.Sql;
using System.Data;
using System.Data.Common;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represents an interval time series query builder.
/// </summary>
internal sealed class SqlSelectIntervalTimeSeriesQueryBuilder : IDisposable
{
    /// <summary>
    /// SQL parameter name used to query data sample.
    /// </summary>
    private const string StartTimeParameter = "startTime";

    /// <summary>
    /// SQL parameter name used to query data sample.
    /// </summary>
    private const string EndTimeParameter = "endTime";

    private readonly SqlDataSampleTableDescription table;

    private SqlCommandBuilder? commandBuilder;

    /// <summary>
    /// Initializes an instance of SqlSelectIntervalTimeSeriesQueryBuilder.
    /// </summary>
    /// <param name="provider">Database provider.</param>
    /// <param name="table">Database table used to query data samples.</param>
    private SqlSelectIntervalTimeSeriesQueryBuilder(DbProviderFactory provider, SqlDataSampleTableDescription table)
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
    public static SqlTimeSeriesQuery Build(DbProviderFactory provider, SqlDataSampleTableSetDescription tables, IntervalTimeSeriesQuery query, int instanceId)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNull(query, nameof(query));
        ValidationHelper.IsValidId(instanceId, nameof(instanceId));

        // Create the command.
        using SqlSelectIntervalTimeSeriesQueryBuilder queryBuilder = new SqlSelectIntervalTimeSeriesQueryBuilder(provider, tables.DataSamples);

        // Build each part of the query.
        queryBuilder.BuildSelectClause(queryBuilder.commandBuilder!, query);
        queryBuilder.BuildFromClause(query);
        queryBuilder.BuildWhereClause(query, instanceId);
        queryBuilder.BuildOrderByClause();

        return new SqlTimeSeriesQuery(queryBuilder.commandBuilder!.Build(), tables.DataSamples);
    }

    /// <summary>
    /// Releases ressources attached to SqlSelectIntervalTimeSeriesQueryBuilder instance.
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
    /// <param name="commandBuilder">Command builder to write to.</param>
    /// <param name="query">A query to build.</param>
    public void BuildSelectClause(SqlCommandBuilder commandBuilder, TimeSeriesQueryBase query)
    {
        ValidationHelper.IsNotNull(commandBuilder, nameof(commandBuilder));
        ValidationHelper.IsNotNull(query, nameof(query));
        commandBuilder.WriteKeyword("SELECT");
        commandBuilder.WriteLine();
        commandBuilder.Indent();

        // Add data sample columns.
        SqlTimeSeriesQueryBuilderHelper.BuildSelectColumns(commandBuilder, this.table, query, this.table.Name);
        if (query.IncludeRecordByStatus)
        {
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();

            // Build select record by status clause.
            SqlTimeSeriesQueryBuilderHelper.BuildSelectColumnsForRecordByStatus(commandBuilder, this.table, query);
        }

        commandBuilder.WriteLine();
        commandBuilder.Unindent();
    }

    /// <summary>
    /// Build query "FROM" clause.
    /// </summary>
    /// <param name="query">A query to build.</param>
    private void BuildFromClause(TimeSeriesQueryBase query)
    {
        commandBuilder!.WriteLine("FROM");
        commandBuilder.Indent();
        commandBuilder.Indent();
        commandBuilder.WriteTable(this.table.Name);
        // NOLOCK lets this read run without shared locks, so it can return rows from uncommitted
        // writes.
        commandBuilder.WriteKeyword("WITH (NOLOCK)");
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
        // Samples without a status record at the same instance and time are kept by the left join.
        if (query.IncludeRecordByStatus)
        {
            commandBuilder.WriteKeyword("LEFT OUTER");
            commandBuilder.WriteKeyword("JOIN");
            commandBuilder.WriteLine();
            commandBuilder.Indent();
            commandBuilder.WriteTable(this.table.RecordByStatus.Name);
            commandBuilder.WriteSpace();
            commandBuilder.WriteKeyword("ON");
            commandBuilder.WriteOpenParenthesis();
            commandBuilder.WriteColumn(this.table.InstanceIdColumn, this.table.Name);
            commandBuilder.WriteOperator("=");
            commandBuilder.WriteColumn(this.table.RecordByStatus.InstanceIdColumn, this.table.RecordByStatus.Name);
            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteColumn(this.table.TimeColumn, this.table.Name);
            commandBuilder.WriteOperator("=");
            commandBuilder.WriteColumn(this.table.RecordByStatus.TimeColumn, this.table.RecordByStatus.Name);
            commandBuilder.WriteCloseParenthesis();
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
        }

        commandBuilder.Unindent();
    }

    /// <summary>
    /// Build query "WHERE" clause.
    /// </summary>
    /// <param name="query">Query to build.</param>
    /// <param name="instanceId">Instance identifier.</param>
    private void BuildWhereClause(IntervalTimeSeriesQuery query, int instanceId)
    {
        commandBuilder!.WriteLine("WHERE");
        commandBuilder.Indent();
        SqlTimeSeriesQueryBuilderHelper.BuildInstanceCriteria(commandBuilder, this.table, instanceId);
        commandBuilder.WriteOperator("AND");
        commandBuilder.WriteColumn(this.table.TimeColumn, this.table.Name);
        // BETWEEN includes both ends, so samples exactly at StartTime or EndTime are returned.
        commandBuilder.WriteOperator("BETWEEN");
        commandBuilder.WriteParameter(StartTimeParameter, DbType.DateTime2, query.StartTime);
        commandBuilder.WriteOperator("AND");
        commandBuilder.WriteParameter(EndTimeParameter, DbType.DateTime2, query.EndTime);
        commandBuilder.WriteLine();

        SqlTimeSeriesQueryBuilderHelper.BuildCommonCriteria(commandBuilder, this.table, query);
        commandBuilder.Unindent();
    }

    /// <summary>
    /// Build "ORDER BY" clause from query.
    /// </summary>
    private void BuildOrderByClause()
    {
        commandBuilder!.WriteLine("ORDER BY");
        commandBuilder.Indent();
        // No direction is written, so SQL Server sorts the samples oldest first.
        commandBuilder.WriteColumn(this.table.TimeColumn, this.table.Name);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
    }
}
