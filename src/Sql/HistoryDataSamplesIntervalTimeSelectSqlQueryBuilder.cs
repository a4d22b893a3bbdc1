using System;
using System.Data;
using System.Data.Common;
using FendaVia.Em2s.Data.Sql;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Builds up a SQL query to select data samples with an interval time from a time series sample history.
    /// </summary>
    internal sealed class HistoryDataSamplesIntervalTimeSelectSqlQueryBuilder : IDisposable
    {
        /// <summary>
        /// The name of the end-time parameter.
        /// </summary>
        private const string EndTimeParameter = "endTime";

        /// <summary>
        /// The name of the start-time parameter.
        /// </summary>
        private const string StartTimeParameter = "startTime";

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryDataSamplesIntervalTimeSelectSqlQueryBuilder"/> class.
        /// </summary>
        /// <param name="provider">
        /// The <see cref="DbProviderFactory"/> to use to create database resources.
        /// </param>
        /// <param name="table">
        /// A <see cref="HistoryDataSampleSqlTableDescription"/> that represents the data sample
        /// history table to use.
        /// </param>
        private HistoryDataSamplesIntervalTimeSelectSqlQueryBuilder(DbProviderFactory provider,
            HistoryDataSampleSqlTableDescription table)
        {
            ValidationHelper.IsNotNull(provider, null);
            ValidationHelper.IsNotNull(table, null);

            this.table = table;
            commandBuilder = new SqlCommandBuilder(provider);
        }

        /// <summary>
        /// Builds a <see cref="DbCommand"/> to perform an interval-time query.
        /// </summary>
        /// <param name="provider">
        /// The <see cref="DbProviderFactory"/> to use to create database resources.
        /// </param>
        /// <param name="table">
        /// A <see cref="HistoryDataSampleSqlTableDescription"/> that represents the data sample
        /// history table to use.
        /// </param>
        /// <param name="query">
        /// An <see cref="IntervalTimeSeriesQuery"/> that represents the query to use.
        /// </param>
        /// <param name="instanceId">
        /// The ID of the instance that retrieved the data to include.
        /// </param>
        /// <returns>
        /// The prepared <see cref="DbCommand"/> instance.
        /// </returns>
        public static DbCommand Build(DbProviderFactory provider, HistoryDataSampleSqlTableDescription table,
            IntervalTimeSeriesQuery query, int instanceId)
        {
            ValidationHelper.IsNotNull(provider, null);            
            ValidationHelper.IsNotNull(query, null);
            ValidationHelper.IsValidId(instanceId, null);

            // The WITH clause must be written first because the join refers to the alias it
            // defines.
            using (var builder = new HistoryDataSamplesIntervalTimeSelectSqlQueryBuilder(provider, table))
            {
                builder.BuildWithClause(query, instanceId);
                builder.BuildSelectClause(query);
                builder.BuildFromClause(query);
                builder.BuildJoinClause();
                builder.BuildWhereClause(query, instanceId);
                builder.BuildOrderByClause();

                return builder.commandBuilder.Build();
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (commandBuilder is not null)
            {
                commandBuilder.Dispose();
                commandBuilder = null;
            }
        }

        private void BuildWithClause(IntervalTimeSeriesQuery query, int instanceId)
        {
            // SnapshotTime must have a value here; the repository sends only snapshot queries to
            // this builder.
            HistorySqlTimeSeriesQueryBuilderHelper.BuildWithMaxUpdatedDatesClause(commandBuilder, table, 
                query.SnapshotTime!.Value, instanceId);
        }

        /// <summary>
        /// No TOP is written, so every sample in the interval is returned.
        /// </summary>
        private void BuildSelectClause(IntervalTimeSeriesQuery query)
        {
            ValidationHelper.IsNotNull(commandBuilder, null);
            ValidationHelper.IsNotNull(query, null);

            commandBuilder.WriteKeyword("SELECT");
            commandBuilder.WriteLine();
            commandBuilder.Indent();
            HistorySqlTimeSeriesQueryBuilderHelper.BuildSelectColumns(commandBuilder, table, query);
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
        }

        private void BuildFromClause(IntervalTimeSeriesQuery query)
        {
            ValidationHelper.IsNotNull(query, null);

            commandBuilder.WriteLine("FROM");
            commandBuilder.Indent();
            commandBuilder.WriteTable(table.Name);
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
            // Unindent is called twice after a single Indent, so the indent level is lowered once
            // more than this method raised it.
            commandBuilder.Unindent();
        }

        private void BuildJoinClause()
        {
            // The shared helper writes the join to the latest update per time, so each timestamp
            // yields only the version that was current at the snapshot.
            HistorySqlTimeSeriesQueryBuilderHelper.BuildJoinMaxUpdatedDatesClause(commandBuilder, table);
        }

        private void BuildWhereClause(IntervalTimeSeriesQuery query, int instanceId)
        {
            ValidationHelper.IsNotNull(query, null);
            ValidationHelper.IsValidId(instanceId, null);

            commandBuilder.WriteLine("WHERE");
            commandBuilder.Indent();

            HistorySqlTimeSeriesQueryBuilderHelper.BuildInstanceCriteria(commandBuilder, table, instanceId);

            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteColumn(table.TimeColumnName, table.Name);            
            // BETWEEN includes both ends, so samples exactly at StartTime or EndTime are returned.
            commandBuilder.WriteOperator("BETWEEN");
            commandBuilder.WriteParameter(StartTimeParameter, DbType.DateTime2, query.StartTime);
            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteParameter(EndTimeParameter, DbType.DateTime2, query.EndTime);

            commandBuilder.WriteLine();
            
            HistorySqlTimeSeriesQueryBuilderHelper.BuildCommonCriteria(commandBuilder, table, query);

            commandBuilder.Unindent();
        }

        private void BuildOrderByClause()
        {
            // No direction is written, so the sort uses the SQL default of ascending time.
            commandBuilder.WriteLine("ORDER BY");
            
            commandBuilder.Indent();
            commandBuilder.WriteColumn(table.TimeColumnName, table.Name);
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
        }

        private SqlCommandBuilder? commandBuilder;

        private readonly HistoryDataSampleSqlTableDescription table;
    }
}
