/*
 * Builds one DbCommand holding two SELECT statements over a forecast table. The first finds the
 * latest forecast time at or before the query start, and the second lists the forecast times
 * inside the interval. A private instance holds the table description, the instance ids and a
 * SqlCommandBuilder, and its Build* helpers append clauses to that shared builder, so the order of
 * calls is the order of the SQL text. Whether one or several instance ids are given decides the
 * selected columns, the instance filter and the ordering of every clause.
 */
using FendaVia.Em2s.Data.Sql;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Em2s.TimeSeries.Sql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql
{
    internal sealed class SqlSelectTimeSeriesForecastQueryBuilder : IDisposable
    {
        #region Public methods
        /// <summary>
        /// The returned command yields two result sets in order: the anchor rows at or before
        /// StartTime, then the rows inside the interval. Both statements share one command, so each
        /// parameter name used in them differs.
        /// </summary>
        public static DbCommand Build(DbProviderFactory provider, SqlTimeSeriesForecastTableDescription table, IReadOnlyCollection<int> instanceIds, ForecastIntervalQuery query)
        {
            ValidationHelper.IsNotNull(provider, nameof(provider));
            ValidationHelper.IsNotNull(table, nameof(table));
            ValidationHelper.IsNotNull(instanceIds, nameof(instanceIds));
            ValidationHelper.IsNotNull(query, nameof(query));

            // The using scope ends when Build returns, so the inner SqlCommandBuilder is disposed
            // only after its Build call has produced the command.
            using var commandBuilder = new SqlSelectTimeSeriesForecastQueryBuilder(provider, table, instanceIds);

            // With several ids, a single TOP 1 cannot give one anchor per instance, so each row of
            // the instance table is CROSS APPLYed to its own TOP 1 subquery.
            if (instanceIds.Count > 1)
            {
                // Alias for the subquery result: for a table named Forecast it is FirstForecast,
                // and the outer SELECT and ORDER BY qualify their columns with it.
                var firstTimeForecastTableName = "First" + table.Name;

                // Because the count is above one, this SELECT lists both the time and the instance
                // id, read from the aliased subquery.
                commandBuilder.BuildSelectClause(firstRowOnly: false, firstTimeForecastTableName);
                commandBuilder.commandBuilder.WriteKeyword("FROM");
                commandBuilder.commandBuilder.WriteLine();
                commandBuilder.commandBuilder.Indent();
                commandBuilder.commandBuilder.Indent();
                commandBuilder.commandBuilder.WriteTable(SqlTimeSeriesInstanceDescription.Instance.Name);
                commandBuilder.commandBuilder.WriteLine();
                commandBuilder.commandBuilder.Unindent();
                commandBuilder.commandBuilder.WriteKeyword("CROSS APPLY");
                commandBuilder.commandBuilder.WriteLine();
                commandBuilder.commandBuilder.Indent();
                commandBuilder.commandBuilder.WriteOpenParenthesis();
                commandBuilder.commandBuilder.WriteLine();
                commandBuilder.commandBuilder.Indent();
                // Inside the subquery, TOP 1 with a time ordered DESC picks the latest row at or
                // before StartTime for the instance row currently being applied.
                commandBuilder.BuildSelectClause(firstRowOnly: true, table.Name);
                commandBuilder.BuildFromClause();
                // The subquery is tied to the outer instance row through an equality on the
                // instance id, in place of the IN list.
                commandBuilder.BuildWhereClauseBeforeStartTime(query, joinWithInstanceId: true);
                commandBuilder.BuildOrderByClause(timeOnly: true, tableName: table.Name);
                commandBuilder.commandBuilder.Unindent();
                commandBuilder.commandBuilder.WriteCloseParenthesis();
                commandBuilder.commandBuilder.WriteKeyword("AS");
                commandBuilder.commandBuilder.WriteTable(firstTimeForecastTableName);
                commandBuilder.commandBuilder.WriteLine();
                commandBuilder.commandBuilder.Unindent();
                commandBuilder.commandBuilder.Unindent();
                commandBuilder.commandBuilder.WriteKeyword("WHERE");
                commandBuilder.commandBuilder.WriteLine();
                commandBuilder.commandBuilder.Indent();
                // Only the requested instances are applied. Under CROSS APPLY, an instance whose
                // subquery returns no row is dropped, so it gives no anchor row.
                commandBuilder.commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.IdColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
                commandBuilder.commandBuilder.WriteOperator("IN");
                commandBuilder.commandBuilder.WriteOpenParenthesis();
                // Ids are written into the text as literals, so {3, 7} becomes "IN (3, 7)".
                commandBuilder.commandBuilder.Write(string.Join(", ", instanceIds));
                commandBuilder.commandBuilder.WriteCloseParenthesis();
                commandBuilder.commandBuilder.WriteLine();
                commandBuilder.commandBuilder.Unindent();
                // Ordering by instance id and then time groups the anchor rows per instance.
                commandBuilder.BuildOrderByClause(timeOnly: false, tableName: firstTimeForecastTableName);
            }
            else
            {
                // A single instance needs no apply: a plain TOP 1 ordered by time DESC, filtered
                // by the instance parameter, gives its anchor row.
                commandBuilder.BuildSelectClause(firstRowOnly: true, table.Name);
                commandBuilder.BuildFromClause();
                commandBuilder.BuildWhereClauseBeforeStartTime(query, joinWithInstanceId: false);
                commandBuilder.BuildOrderByClause(timeOnly: true, tableName: table.Name);
            }
            // The semicolon ends the first statement so the interval query can follow in the same
            // command text.
            commandBuilder.commandBuilder.WriteLine(";");

            // Reads entries within the given time interval
            commandBuilder.BuildSelectClause(firstRowOnly: false, table.Name);
            commandBuilder.BuildFromClause();
            // The interval filter starts one second after StartTime. With StartTime 10:00:00 and
            // EndTime 12:00:00 it reads 10:00:01 to 12:00:00 inclusive, so a row at exactly
            // 10:00:00 comes only from the first statement.
            commandBuilder.BuildWhereClauseBetweenInterval(query);
            commandBuilder.BuildOrderByClause(timeOnly: false, table.Name);

            return commandBuilder.commandBuilder.Build();
        }

        /// <summary>
        /// Setting the field to null after disposal makes any later call a no-op.
        /// </summary>
        public void Dispose()
        {
            if (commandBuilder != null)
            {
                commandBuilder.Dispose();
                commandBuilder = null;
            }
        }
        #endregion


        #region SqlSelectTimeSeriesForecastQueryBuilder construction
        private SqlSelectTimeSeriesForecastQueryBuilder(DbProviderFactory provider, SqlTimeSeriesForecastTableDescription table, IReadOnlyCollection<int> instanceIds)
        {
            ValidationHelper.IsNotNull(provider, nameof(provider));
            ValidationHelper.IsNotNull(table, nameof(table));
            ValidationHelper.IsNotNull(instanceIds, nameof(instanceIds));

            commandBuilder = new SqlCommandBuilder(provider);
            this.table = table;
            this.instanceIds = instanceIds;
        }

        /// <summary>
        /// TOP 1 is added only for the anchor lookups. The instance id column is added whenever
        /// several ids are queried, which the outer multi-instance SELECT relies on.
        /// </summary>
        private void BuildSelectClause(bool firstRowOnly, string tableName)
        {
            commandBuilder.WriteKeyword("SELECT");
            if (firstRowOnly)
            {
                commandBuilder.WriteKeyword("TOP");
                commandBuilder.Write(1);
            }
            commandBuilder.WriteLine();
            commandBuilder.Indent();
            // Columns are qualified by tableName rather than table.Name so the same method can
            // address the subquery alias.
            commandBuilder.WriteColumn(table.TimeColumn, tableName);
            if (instanceIds.Count > 1)
            {
                commandBuilder.WriteColumnSeparator();
                commandBuilder.WriteLine();
                commandBuilder.WriteColumn(table.InstanceIdColumn, tableName);
            }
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
        /// The BETWEEN line sits two levels in, and the instance condition goes one level out so it
        /// reads as an AND under WHERE.
        /// </summary>
        private void BuildWhereClauseBetweenInterval(ForecastIntervalQuery query)
        {
            commandBuilder.WriteLine("WHERE");
            commandBuilder.Indent();
            commandBuilder.Indent();
            commandBuilder.WriteColumn(table.TimeColumn, table.Name);
            commandBuilder.WriteOperator("BETWEEN");
            commandBuilder.WriteParameter(StartTimeParameterName, System.Data.DbType.DateTime2, query.StartTime.AddSeconds(1));
            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteParameter(EndTimeParameterName, System.Data.DbType.DateTime2, query.EndTime);
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
            // Filters the interval rows to the requested instances, either by parameter or by IN
            // list.
            BuildWhereConditionOnInstances();
            commandBuilder.Unindent();
        }

        private void BuildWhereClauseBeforeStartTime(ForecastIntervalQuery query, bool joinWithInstanceId)
        {
            commandBuilder.WriteLine("WHERE");
            commandBuilder.Indent();
            commandBuilder.Indent();
            commandBuilder.WriteColumn(table.TimeColumn, table.Name);
            commandBuilder.WriteOperator("<=");
            // StartTime is passed unchanged here, so this bound includes the start, unlike the
            // interval query.
            commandBuilder.WriteParameter(TimeParameterName, System.Data.DbType.DateTime2, query.StartTime);
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
            if (joinWithInstanceId)
            {
                commandBuilder.WriteOperator("AND");
                commandBuilder.WriteColumn(table.InstanceIdColumn, table.Name);
                commandBuilder.WriteOperator("=");
                commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.IdColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
                commandBuilder.WriteLine();
            }
            else
            {
                BuildWhereConditionOnInstances();
            }
            commandBuilder.Unindent();
        }

        /// <summary>
        /// With several ids and timeOnly false, rows are sorted by instance id and then time.
        /// Otherwise only time is used.
        /// </summary>
        private void BuildOrderByClause(bool timeOnly, string tableName)
        {
            commandBuilder.WriteLine("ORDER BY");
            commandBuilder.Indent();
            if (instanceIds.Count > 1 && !timeOnly)
            {
                commandBuilder.WriteColumn(table.InstanceIdColumn, tableName);
                commandBuilder.WriteColumnSeparator();
                commandBuilder.WriteLine();
            }
            commandBuilder.WriteColumn(table.TimeColumn, tableName);
            // DESC applies only to the time-only form used with TOP 1, so the latest qualifying
            // row comes first.
            if (timeOnly)
            {
                commandBuilder.WriteKeyword("DESC");
            }
            commandBuilder.WriteLine();
            commandBuilder.Unindent();
        }

        private void BuildWhereConditionOnInstances()
        {
            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteColumn(table.InstanceIdColumn, table.Name);
            // One id is passed as an Int32 parameter. Several ids are written inline as a
            // comma-separated IN list.
            if (instanceIds.Count == 1)
            {
                commandBuilder.WriteOperator("=");
                commandBuilder.WriteParameter(InstanceIdParameterName, System.Data.DbType.Int32, instanceIds.ElementAt(0));
            }
            else
            {
                commandBuilder.WriteOperator("IN");
                commandBuilder.WriteOpenParenthesis();
                commandBuilder.Write(string.Join(", ", instanceIds));
                commandBuilder.WriteCloseParenthesis();
            }
            commandBuilder.WriteLine();
        }
        #endregion


        #region SqlSelectTimeSeriesForecastQueryBuilder fields
        private const string StartTimeParameterName = "startTime";
        private const string EndTimeParameterName = "endTime";
        private const string TimeParameterName = "time";
        private const string InstanceIdParameterName = "instanceId";

        private readonly SqlTimeSeriesForecastTableDescription table;
        private readonly IReadOnlyCollection<int> instanceIds;
        /// <summary>
        /// Not readonly, because Dispose clears it after disposing.
        /// </summary>
        private SqlCommandBuilder commandBuilder;
        #endregion
    }
}
