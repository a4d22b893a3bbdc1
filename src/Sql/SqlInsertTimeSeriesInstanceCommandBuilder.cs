/*
 * Builds an INSERT command that adds one row to the time series instance table, linking a data
 * container id to a time series id. A private builder fills in the two column values, then the
 * shared SqlInsertCommandBuilder renders the command for the provider.
 */
using System;
using System.Data;
using System.Data.Common;
using FendaVia.Em2s.Data.Sql;
using FendaVia.Em2s.Diagnostics;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represents an SQL-insert command builder that inserts a time series instance.
/// </summary>
/// <remarks>This class cannot be inherited.</remarks>
internal sealed class SqlInsertTimeSeriesInstanceCommandBuilder
{
    private readonly SqlInsertCommandBuilder commandBuilder;

    private SqlInsertTimeSeriesInstanceCommandBuilder()
    {
        this.commandBuilder = new SqlInsertCommandBuilder(SqlTimeSeriesInstanceDescription.Instance.Name);
    }

    public static DbCommand Build(DbProviderFactory provider, TimeSeriesDataContainer dataContainer, Guid timeSeriesId, bool protectInsertWithIfNotExists = false)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
        ValidationHelper.IsValidId(timeSeriesId, nameof(timeSeriesId));

        var builder = new SqlInsertTimeSeriesInstanceCommandBuilder();
        builder.Build(dataContainer, timeSeriesId);

        // The flag and the table's Id column name are passed to the generic insert builder, which
        // decides how they shape the statement; by default no existence guard is requested.
        return builder.commandBuilder.Build(provider, protectInsertWithIfNotExists, SqlTimeSeriesInstanceDescription.Instance.IdColumn);
    }

    private void Build(TimeSeriesDataContainer dataContainer, Guid timeSeriesId)
    {
        this.commandBuilder.Values.Add(new SqlColumnValue(SqlTimeSeriesInstanceDescription.Instance.DataContainerIdColumn, DbType.Int32, dataContainer.Id));
        this.commandBuilder.Values.Add(new SqlColumnValue(SqlTimeSeriesInstanceDescription.Instance.TimeSeriesIdColumn, DbType.Guid, timeSeriesId));
    }
}
