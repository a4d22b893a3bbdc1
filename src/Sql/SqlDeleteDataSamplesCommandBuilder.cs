/*
 * Produces one parameterized DELETE command that removes a limited number of rows for one
 * instance, optionally within an inclusive time range. Build creates a short-lived builder and
 * writes the DELETE TOP, FROM and WHERE clauses, in that order, onto one shared SqlCommandBuilder.
 * It returns the finished command, and the using block then disposes the builder.
 */
using System;
using System.Data;
using System.Data.Common;
using FendaVia.Em2s.Data.Sql;
using FendaVia.Em2s.Diagnostics;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Builds an SQL command that delete data samples.
/// </summary>
/// <remarks>This class cannot be inherited.</remarks>
internal sealed class SqlDeleteDataSamplesCommandBuilder : IDisposable
{
    private const string BlockSizeDataSamplesDeletionParameter = "blockSizeDataSamplesDeletion";

    private const string InstanceIdParameter = "instanceId";

    private const string StartTimeParameter = "startTime";

    private const string EndTimeParameter = "endTime";

    private const string TimeParameterFormat = "time{0}";

    private readonly SqlDataSampleTableDescriptionBase table;

    private SqlCommandBuilder commandBuilder;

    private SqlDeleteDataSamplesCommandBuilder(DbProviderFactory provider, SqlDataSampleTableDescriptionBase table)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNull(table, nameof(table));

        this.table = table;
        this.commandBuilder = new SqlCommandBuilder(provider);
    }

    /// <summary>
    /// The table is typed as the base description, so either a sample table or its RecordByStatus
    /// table can be targeted; both expose the same InstanceId and Time column names.
    /// </summary>
    public static DbCommand Build(DbProviderFactory provider, SqlDataSampleTableDescriptionBase table, int instanceId, DataSamplesDeletionCriteria criteria, int blockSizeDataSamplesDeletion)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNull(table, nameof(table));
        ValidationHelper.IsValidId(instanceId, InstanceIdParameter);
        ValidationHelper.IsNotNull(criteria, nameof(criteria));
        ValidationHelper.IsGreaterThan(blockSizeDataSamplesDeletion, 0);

        // The clauses go onto the builder in statement order, so these three calls cannot be
        // reordered.
        using(SqlDeleteDataSamplesCommandBuilder builder = new SqlDeleteDataSamplesCommandBuilder(provider, table))
        {
            builder.BuildDeleteClause(blockSizeDataSamplesDeletion);
            builder.BuildFromClause();
            builder.BuildWhereClause(instanceId, criteria);

            return builder.commandBuilder.Build();
        }
    }

    /// <summary>
    /// Calling this twice is harmless, because the field is cleared after the first call.
    /// </summary>
    public void Dispose()
    {
        if(this.commandBuilder != null)
        {
            this.commandBuilder.Dispose();
            this.commandBuilder = null;
        }
    }

    /// <summary>
    /// TOP takes the block size as a parameter, so one execution removes at most that many matching
    /// rows: 25,000 matching rows with a block size of 10,000 take three executions to clear.
    /// </summary>
    private void BuildDeleteClause(int blockSizeDataSamplesDeletion)
    {
        this.commandBuilder.WriteKeyword("DELETE");
        this.commandBuilder.WriteKeyword("TOP");
        this.commandBuilder.WriteOpenParenthesis();
        this.commandBuilder.WriteParameter(BlockSizeDataSamplesDeletionParameter, DbType.Int32, blockSizeDataSamplesDeletion);
        this.commandBuilder.WriteCloseParenthesis();
        this.commandBuilder.WriteLine();
    }

    private void BuildFromClause()
    {
        this.commandBuilder.WriteKeyword("FROM");
        this.commandBuilder.WriteTable(this.table.Name);
        this.commandBuilder.WriteLine();
    }

    private void BuildWhereClause(int instanceId, DataSamplesDeletionCriteria criteria)
    {
        this.commandBuilder.WriteKeyword("WHERE");
        this.commandBuilder.WriteLine();
        // The indents and unindents only change the layout of the generated text, not its meaning.
        this.commandBuilder.Indent();
        this.commandBuilder.Indent();

        this.commandBuilder.WriteColumn(this.table.InstanceIdColumn, this.table.Name);
        this.commandBuilder.WriteOperator("=");
        this.commandBuilder.WriteParameter(InstanceIdParameter, DbType.Int32, instanceId);
        this.commandBuilder.Unindent();
        this.commandBuilder.WriteLine();

        // Each bound is optional and inclusive. With only Start set, the filter is InstanceId
        // equal to the id and Time at or after Start. With neither set, every row of the instance
        // matches.
        if(criteria.IntervalTime.Start.HasValue)
        {
            this.commandBuilder.WriteKeyword("AND");

            this.commandBuilder.WriteColumn(this.table.TimeColumn, this.table.Name);
            this.commandBuilder.WriteOperator(">=");
            this.commandBuilder.WriteParameter(StartTimeParameter, DbType.DateTime2, criteria.IntervalTime.Start.Value);
            this.commandBuilder.WriteLine();
        }
        if(criteria.IntervalTime.End.HasValue)
        {
            this.commandBuilder.WriteKeyword("AND");

            this.commandBuilder.WriteColumn(this.table.TimeColumn, this.table.Name);
            this.commandBuilder.WriteOperator("<=");
            this.commandBuilder.WriteParameter(EndTimeParameter, DbType.DateTime2, criteria.IntervalTime.End.Value);
            this.commandBuilder.WriteLine();
        }
        this.commandBuilder.Unindent();
    }
}
