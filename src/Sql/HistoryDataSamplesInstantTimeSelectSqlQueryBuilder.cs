using System;
using System.Data;
using System.Data.Common;
using FendaVia.Em2s.Data.Sql;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Builds up a SQL query to select data samples with an instant time from a time series sample history.
    /// </summary>
    internal sealed class HistoryDataSamplesInstantTimeSelectSqlQueryBuilder : IDisposable
    {
        /// <summary>
        /// The time parameter.
        /// </summary>
        private const string TimeParameter = "Time";

        /// <summary>
        /// The alias name to use for the clause that represents the maximum updated date for each time.
        /// </summary>
        private const string MaxUpdatedDatesAlias = "DataSamplesMaxUpdatedDateByTime";

        /// <summary>
        /// The name of the column representing the maximum updated date.
        /// </summary>
        private const string MaxUpdatedDateColumnName = "MaxUpdatedDate";

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryDataSamplesInstantTimeSelectSqlQueryBuilder"/> class.
        /// </summary>
        /// <param name="provider">
        /// The <see cref="DbProviderFactory"/> to use to create database resources.
        /// </param>
        /// <param name="table">
        /// A <see cref="HistoryDataSampleSqlTableDescription"/> that represents the data sample
        /// history table to use.
        /// </param>
        private HistoryDataSamplesInstantTimeSelectSqlQueryBuilder(DbProviderFactory provider,
            HistoryDataSampleSqlTableDescription table)
        {
            ValidationHelper.IsNotNull(provider, null);            
            ValidationHelper.IsNotNull(table, null);

            this.table = table;
            commandBuilder = new SqlCommandBuilder(provider);
        }

        /// <summary>
        /// Builds a <see cref="DbCommand"/> to perform an instant-time query.
        /// </summary>
        /// <param name="provider">
        /// The <see cref="DbProviderFactory"/> to use to create database resources.
        /// </param>
        /// <param name="table">
        /// A <see cref="HistoryDataSampleSqlTableDescription"/> that represents the data sample
        /// history table to use.
        /// </param>
        /// <param name="query">
        /// An <see cref="InstantTimeSeriesQuery"/> that represents the query to use.
        /// </param>
        /// <param name="instanceId">
        /// The ID of the instance that retrieved the data to include.
        /// </param>
        /// <returns>
        /// The prepared <see cref="DbCommand"/> instance.
        /// </returns>
        public static DbCommand Build(DbProviderFactory provider, HistoryDataSampleSqlTableDescription table,
            InstantTimeSeriesQuery query, int instanceId)
        {
            ValidationHelper.IsNotNull(provider, null);            
            ValidationHelper.IsNotNull(query, null);
            ValidationHelper.IsValidId(instanceId, null);

            // The clause order is fixed by SQL: the WITH clause that defines the max-updated-dates
            // set must come before the SELECT that joins to it.
            using (var builder = new HistoryDataSamplesInstantTimeSelectSqlQueryBuilder(provider, table))
            {
                // Snapshot queries are the only ones sent here, so SnapshotTime is expected to
                // have a value.
                builder.BuildWithClause(query, instanceId);
                builder.BuildSelectClause(query);
                builder.BuildFromClause();
                builder.BuildJoinClause();
                builder.BuildWhereClause(query, instanceId);
                builder.BuildOrderByClause(query);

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

        /// <summary>
        /// SnapshotTime is read with the null-forgiving operator; a query without a snapshot time
        /// would throw InvalidOperationException here.
        /// </summary>
        private void BuildWithClause(InstantTimeSeriesQuery query, int instanceId)
        {
            HistorySqlTimeSeriesQueryBuilderHelper.BuildWithMaxUpdatedDatesClause(commandBuilder, table, 
                query.SnapshotTime!.Value, instanceId);
        }

        private void BuildSelectClause(InstantTimeSeriesQuery query)
        {
            ValidationHelper.IsNotNull(query, null);

            commandBuilder.WriteKeyword("SELECT");

            // TOP limits the rows to DataSampleCount; together with the ORDER BY direction it
            // returns the samples nearest to the requested time.
            commandBuilder.WriteKeyword("TOP");
            commandBuilder.Write(query.DataSampleCount);
            commandBuilder.WriteLine();

            commandBuilder.Indent();
            HistorySqlTimeSeriesQueryBuilderHelper.BuildSelectColumns(commandBuilder, table, query);
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
        }

        private void BuildFromClause()
        {
            commandBuilder.WriteLine("FROM");
            commandBuilder.Indent();

            commandBuilder.WriteTable(table.Name);
            
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
        }

        /// <summary>
        /// The join keeps, for each time, only the history row whose updated time equals the latest
        /// update up to the snapshot. This gives one version per timestamp.
        /// </summary>
        private void BuildJoinClause()
        {
            commandBuilder.WriteKeyword("INNER");
            commandBuilder.WriteKeyword("JOIN");
            commandBuilder.WriteLine();            
            commandBuilder.Indent();
            commandBuilder.WriteTable(MaxUpdatedDatesAlias);
            commandBuilder.WriteLine();
            commandBuilder.Unindent();

            commandBuilder.WriteKeyword("ON");
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            commandBuilder.WriteColumn(table.TimeColumnName, MaxUpdatedDatesAlias);
            commandBuilder.WriteOperator("=");
            commandBuilder.WriteColumn(table.TimeColumnName, table.Name);
            commandBuilder.WriteLine();

            commandBuilder.WriteKeyword("AND");
            commandBuilder.WriteColumn(MaxUpdatedDateColumnName, MaxUpdatedDatesAlias);
            commandBuilder.WriteOperator("=");
            commandBuilder.WriteColumn(table.UpdatedTimeColumnName, table.Name);
            commandBuilder.WriteLine();

            commandBuilder.Unindent();
        }

        private void BuildWhereClause(InstantTimeSeriesQuery query, int instanceId)
        {
            ValidationHelper.IsNotNull(query, null);
            ValidationHelper.IsValidId(instanceId, null);

            commandBuilder.WriteLine("WHERE");
            commandBuilder.Indent();

            HistorySqlTimeSeriesQueryBuilderHelper.BuildInstanceCriteria(commandBuilder, table, instanceId);

            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteColumn(table.TimeColumnName, table.Name);
            // When AfterTime is set, samples at or after the time are matched; otherwise samples
            // at or before it. The boundary time itself is included either way.
            commandBuilder.WriteOperator(query.AfterTime ? ">=" : "<=");
            commandBuilder.WriteParameter(TimeParameter, DbType.DateTime2, query.Time);
            
            commandBuilder.WriteLine();
            
            HistorySqlTimeSeriesQueryBuilderHelper.BuildCommonCriteria(commandBuilder, table, query);

            commandBuilder.Unindent();
        }

        private void BuildOrderByClause(InstantTimeSeriesQuery query)
        {
            // The sort runs away from the requested time, so TOP keeps the closest samples. For
            // example, with a count of 2 and AfterTime false, 10:00 and 09:59 are kept before
            // 09:58.
            string direction = query.AfterTime ? "ASC" : "DESC";

            commandBuilder.WriteLine("ORDER BY");
            
            commandBuilder.Indent();
            commandBuilder.WriteColumn(table.TimeColumnName, table.Name);
            commandBuilder.WriteKeyword(direction);
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
        }

        private readonly HistoryDataSampleSqlTableDescription table;

        private SqlCommandBuilder? commandBuilder;
    }
}
