/*
 * Builds the SQL Server SELECT command that reads time series instances of one data container,
 * optionally narrowed to a list of instance ids. Build creates a private builder around a fresh
 * SqlCommandBuilder and appends the SELECT, FROM, WHERE and ORDER BY clauses to that one shared
 * builder in that order. It then returns the finished DbCommand and disposes the builder. The
 * select list yields six columns in a fixed order, and two of them are correlated subqueries over
 * the data sample table giving each instance's earliest and latest sample time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using FendaVia.Em2s.Data.Sql;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Represents a SELECT query for <see cref="SqlTimeSeriesInstance"/>s.
    /// </summary>
    internal sealed class SqlSelectTimeSeriesInstanceQueryBuilder : IDisposable
    {
        #region Fields

        /// <summary>
        /// Name of the only bound parameter; the container id is sent as an Int32 parameter, while
        /// the optional instance ids are written into the text as literals.
        /// </summary>
        private const string DataContainerIdParameter = "dataContainerId";
        private readonly TimeSeriesDataContainer dataContainer;
        private readonly SqlDataSampleTableDescription dataSamplesTable;
        private readonly IReadOnlyList<int> instanceIds;
        /// <summary>
        /// Not readonly because Dispose sets it to null after disposing it.
        /// </summary>
        private SqlCommandBuilder commandBuilder;

        #endregion

        #region Constructors

        private SqlSelectTimeSeriesInstanceQueryBuilder(DbProviderFactory provider, SqlDataSampleTableDescription dataSamplesTable,
            TimeSeriesDataContainer dataContainer, IReadOnlyList<int> instanceIds)
        {
            ValidationHelper.IsNotNull(provider, nameof(provider));
            ValidationHelper.IsNotNull(dataSamplesTable, nameof(dataSamplesTable));
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(instanceIds, nameof(instanceIds));

            commandBuilder = new SqlCommandBuilder(provider);
            this.dataSamplesTable = dataSamplesTable;
            this.dataContainer = dataContainer;
            this.instanceIds = instanceIds;
        }

        #endregion

        #region Methods

        public static DbCommand Build(DbProviderFactory provider, SqlDataSampleTableDescription dataSamplesTable, TimeSeriesDataContainer dataContainer, IReadOnlyList<int> instanceIds)
        {
            ValidationHelper.IsNotNull(provider, nameof(provider));
            ValidationHelper.IsNotNull(dataSamplesTable, nameof(dataSamplesTable));
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(instanceIds, nameof(instanceIds));
            using (var queryBuilder = new SqlSelectTimeSeriesInstanceQueryBuilder(provider, dataSamplesTable, dataContainer, instanceIds))
            {
                // The clauses are plain text appended to one builder, so this call order is the
                // order they appear in the SQL; reordering these calls produces invalid SQL.
                queryBuilder.BuildSelectClause();
                queryBuilder.BuildFromClause();
                queryBuilder.BuildWhereClause();
                queryBuilder.BuildOrderByClause();
                // The command is built inside the using block, before the builder is disposed, and
                // ownership of the returned command passes to the caller.
                return queryBuilder.commandBuilder.Build();
            }
        }

        // IDisposable implementation.
        public void Dispose()
        {
            // The null check makes a second Dispose call do nothing.
            if (commandBuilder != null)
            {
                commandBuilder.Dispose();
                commandBuilder = null!;
            }
        }

        private void BuildSelectClause()
        {
            commandBuilder.WriteKeyword("SELECT");
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            // Column order is part of the contract: TimeSeriesId is ordinal 0, Id 1,
            // LastComputeTime 2, FirstDataSampleTime 3, LastDataSampleTime 4 and LockTime 5.
            // SqlTimeSeriesInstance.FromRecord reads by these ordinals and requires exactly six
            // fields, so adding or moving a column breaks it.
            commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.TimeSeriesIdColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();

            commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.IdColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();

            commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.LastComputeTimeColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();

            // FirstDataSampleTime (SELECT TOP 1 [Time] From [DataSample] WITH (NOLOCK) WHERE [TimeSeriesInstanceId] = [TimeSeriesInstance].[Id] ORDER BY [Time] ASC)...
            commandBuilder.WriteOpenParenthesis();
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            // Ascending sort plus TOP 1 picks the earliest sample time; when the instance has no
            // samples, the subquery yields NULL.
            BuildFirstOrLastDataSampleSelect(SortOrder.Ascending, dataSamplesTable);

            commandBuilder.Unindent();
            commandBuilder.WriteCloseParenthesis();

            commandBuilder.WriteKeyword("AS");
            commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.FirstDataSampleTimeColumn);
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();

            // LastDataSampleTime (SELECT TOP 1 [Time] From [DataSample] WITH (NOLOCK) WHERE [TimeSeriesInstanceId] = [TimeSeriesInstance].[Id] ORDER BY [Time] DESC)...
            commandBuilder.WriteOpenParenthesis();
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            // Same subquery with a descending sort, so TOP 1 returns the latest sample time
            // instead.
            BuildFirstOrLastDataSampleSelect(SortOrder.Descending, dataSamplesTable);

            commandBuilder.Unindent();
            commandBuilder.WriteCloseParenthesis();

            commandBuilder.WriteKeyword("AS");
            commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.LastDataSampleTimeColumn);
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();

            // The last column gets no separator, since a trailing comma before FROM would be a
            // syntax error.
            commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.LockTimeColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
            commandBuilder.WriteLine();

            commandBuilder.Unindent();
        }

        // Builds a SELECT query which returns the first or last data sample 'Time'.
        private void BuildFirstOrLastDataSampleSelect(SortOrder sortOrder, SqlDataSampleTableDescriptionBase table)
        {
            commandBuilder.WriteKeyword("SELECT");
            commandBuilder.WriteKeyword("TOP");
            commandBuilder.Write(" 1");
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            // The TOP 1 row returns only the time column, qualified with the sample table name.
            commandBuilder.WriteColumn(table.TimeColumn, table.Name);
            commandBuilder.Unindent();
            commandBuilder.WriteLine();
            commandBuilder.WriteKeyword("FROM");
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            commandBuilder.WriteTable(table.Name);
            // The NOLOCK table hint makes SQL Server read the sample table without taking shared
            // locks.
            commandBuilder.WriteKeyword("WITH (NOLOCK)");
            commandBuilder.Unindent();

            commandBuilder.WriteLine();
            commandBuilder.WriteKeyword("WHERE");
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            commandBuilder.WriteColumn(table.InstanceIdColumn, table.Name);
            commandBuilder.WriteOperator("=");
            // Correlates the subquery with the outer TimeSeriesInstance row, so each instance gets
            // its own first and last sample time.
            commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.IdColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
            commandBuilder.Unindent();

            commandBuilder.WriteLine();
            commandBuilder.WriteKeyword("ORDER BY");
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            commandBuilder.WriteColumn(table.TimeColumn, table.Name);
            // The sort direction is the only difference between the first-time and last-time
            // subqueries.
            commandBuilder.Write(sortOrder);
            commandBuilder.Unindent();
            commandBuilder.WriteLine();
        }

        private void BuildFromClause()
        {
            commandBuilder.WriteKeyword("FROM");
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            commandBuilder.WriteTable(SqlTimeSeriesInstanceDescription.Instance.Name);
            // Same NOLOCK hint as in the subqueries, applied here to the instance table.
            commandBuilder.WriteKeyword("WITH (NOLOCK)");
            commandBuilder.Unindent();
            commandBuilder.WriteLine();
        }

        private void BuildWhereClause()
        {
            commandBuilder.WriteKeyword("WHERE");
            commandBuilder.WriteLine();
            commandBuilder.Indent();

            commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.DataContainerIdColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
            commandBuilder.WriteOperator("=");
            // The container filter is always present, so rows from other containers are never
            // returned.
            commandBuilder.WriteParameter(DataContainerIdParameter, DbType.Int32, dataContainer.Id);

            // An empty id list adds no IN clause, so every instance of the container is returned.
            // A caller that wants nothing must not pass an empty list.
            if (instanceIds.Count > 0)
            {
                commandBuilder.WriteLine();
                commandBuilder.WriteOperator("AND");
                commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.IdColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
                commandBuilder.WriteOperator("IN");

                commandBuilder.WriteOpenParenthesis();
                // The first id is written before the loop, so commas fall only between items. For
                // ids 4, 7, 9 the output is AND TimeSeriesInstance.Id IN (4,7,9).
                commandBuilder.Write(instanceIds[0]);

                for (int i = 1; i < instanceIds.Count; i++)
                {
                    commandBuilder.Write(",");
                    commandBuilder.Write(instanceIds[i]);
                }

                commandBuilder.WriteCloseParenthesis();
            }

            commandBuilder.Unindent();
            commandBuilder.WriteLine();
        }

        private void BuildOrderByClause()
        {
            commandBuilder.WriteKeyword("ORDER BY");
            commandBuilder.WriteLine();
            commandBuilder.Indent();
            // Rows come back ordered by TimeSeriesId.
            commandBuilder.WriteColumn(SqlTimeSeriesInstanceDescription.Instance.TimeSeriesIdColumn, SqlTimeSeriesInstanceDescription.Instance.Name);
            commandBuilder.Unindent();
            commandBuilder.WriteLine();
        }
        #endregion
    }
}
