/*
 * Builds the SQL that reads one forecast's data samples within a time interval for one application
 * instance. Build creates a builder that owns a SqlCommandBuilder and writes the SELECT, FROM,
 * WHERE and ORDER BY clauses in that order. It then pairs the built command with the forecast data
 * sample table description that reads its rows. Because the forecast table is left outer joined to
 * the samples, a matching forecast with no samples in range still yields a row with null sample
 * columns.
 */
namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql;

using System;
using System.Data;
using System.Data.Common;
using FendaVia.Em2s.Data.Sql;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Helps building a time series forecast data samples interval <see cref="SqlTimeSeriesQuery"/>.
/// </summary>
internal sealed class SqlSelectIntervalTimeSeriesForecastDataSamplesQueryBuilder : IDisposable
{
    /// <summary>
    /// Parameter names used in the command text; each is written once, so they must stay distinct.
    /// </summary>
    private const string StartTimeParameter = "startTime";
    private const string EndTimeParameter = "endTime";
    private const string InstanceIdParameter = "instanceId";
    private const string ForecastTimeParameter = "forecastTime";

    private readonly SqlForecastDataSampleTableSetDescription tables;
    /// <summary>
    /// Set to null on Dispose; every clause writer dereferences it and expects it to be set.
    /// </summary>
    private SqlCommandBuilder? commandBuilder;

    private SqlSelectIntervalTimeSeriesForecastDataSamplesQueryBuilder(
        DbProviderFactory provider,
        SqlForecastDataSampleTableSetDescription tables)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNull(tables, nameof(tables));

        this.tables = tables;
        this.commandBuilder = new(provider);
    }

    public static SqlTimeSeriesQuery Build(
        DbProviderFactory provider,
        SqlForecastDataSampleTableSetDescription tables,
        TimeSeriesForecastDataIntervalQuery query,
        int instanceId)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNull(query, nameof(query));
        // The instance id is validated under the parameter's name, so a failure reports
        // "instanceId".
        ValidationHelper.IsValidId(instanceId, InstanceIdParameter);

        // The command is built inside the using block, before the builder is disposed.
        using (var queryBuilder = new SqlSelectIntervalTimeSeriesForecastDataSamplesQueryBuilder(provider, tables))
        {
            // Each clause appends to the same command text, so this order produces valid SQL.
            queryBuilder.BuildSelectClause(queryBuilder.commandBuilder!, query);
            queryBuilder.BuildFromClause(query);
            queryBuilder.BuildWhereClause(query, instanceId);
            queryBuilder.BuildOrderByClause();

            return new SqlTimeSeriesQuery(queryBuilder.commandBuilder!.Build(), tables.DataSamples);
        }
    }

    /// <summary>
    /// A second call does nothing, because the field is set to null after the first.
    /// </summary>
    public void Dispose()
    {
        if (this.commandBuilder is not null)
        {
            this.commandBuilder.Dispose();
            this.commandBuilder = null;
        }
    }

    /// <summary>
    /// Writes sample columns qualified by the sample table name, followed by status columns when
    /// requested, and restores the indent level it started from.
    /// </summary>
    public void BuildSelectClause(SqlCommandBuilder commandBuilder, TimeSeriesForecastDataIntervalQuery query)
    {
        ValidationHelper.IsNotNull(commandBuilder, nameof(commandBuilder));
        ValidationHelper.IsNotNull(query, nameof(query));

        commandBuilder.WriteKeyword("SELECT");
        commandBuilder.WriteLine();
        commandBuilder.Indent();

        SqlTimeSeriesQueryBuilderHelper.BuildSelectColumns(commandBuilder, this.tables.DataSamples, query.DataSamplesQuery, this.tables.DataSamples.Name);

        // The status columns are added only together with the status table join that the FROM
        // clause writes under the same flag.
        if (query.DataSamplesQuery.IncludeRecordByStatus)
        {
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();

            SqlTimeSeriesQueryBuilderHelper.BuildSelectColumnsForRecordByStatus(commandBuilder, this.tables.DataSamples, query.DataSamplesQuery);
        }

        commandBuilder.WriteLine();
        commandBuilder.Unindent();
    }

    /// <summary>
    /// Produces roughly: FROM forecasts LEFT OUTER JOIN samples ON (forecast id = sample forecast
    /// id AND sample time BETWEEN startTime AND endTime, plus the common criteria), optionally
    /// followed by a second left outer join to the status table.
    /// </summary>
    private void BuildFromClause(TimeSeriesForecastDataIntervalQuery query)
    {
        this.commandBuilder!.WriteLine("FROM");
        this.commandBuilder.Indent();
        this.commandBuilder.Indent();
        this.commandBuilder.WriteTable(this.tables.Forecasts.Name);
        this.commandBuilder.WriteLine();
        this.commandBuilder.Unindent();
        this.commandBuilder.WriteKeyword("LEFT OUTER");
        this.commandBuilder.WriteKeyword("JOIN");
        this.commandBuilder.WriteLine();
        this.commandBuilder.Indent();
        this.commandBuilder.WriteTable(this.tables.DataSamples.Name);
        this.commandBuilder.WriteKeyword("ON");
        this.commandBuilder.WriteLine();
        this.commandBuilder.WriteOpenParenthesis();
        this.commandBuilder.WriteLine();
        this.commandBuilder.Indent();
        this.commandBuilder.Indent();
        this.commandBuilder.WriteColumn(this.tables.Forecasts.IdColumn, this.tables.Forecasts.Name);
        this.commandBuilder.WriteKeyword("=");
        this.commandBuilder.WriteColumn(this.tables.DataSamples.ForecastIdColumn, this.tables.DataSamples.Name);
        this.commandBuilder.WriteLine();
        this.commandBuilder.Unindent();
        this.commandBuilder.WriteOperator("AND");
        // The time range sits in the ON clause rather than WHERE, so a forecast with no samples in
        // range keeps its row instead of being filtered out.
        this.commandBuilder.WriteColumn(this.tables.DataSamples.TimeColumn, this.tables.DataSamples.Name);
        this.commandBuilder.WriteOperator("BETWEEN");
        // BETWEEN includes both ends, so a sample stamped exactly at StartTime or EndTime is
        // returned.
        this.commandBuilder.WriteParameter(StartTimeParameter, DbType.DateTime2, query.DataSamplesQuery.StartTime);
        this.commandBuilder.WriteOperator("AND");
        this.commandBuilder.WriteParameter(EndTimeParameter, DbType.DateTime2, query.DataSamplesQuery.EndTime);
        this.commandBuilder.WriteLine();
        SqlTimeSeriesQueryBuilderHelper.BuildCommonCriteria(this.commandBuilder, this.tables.DataSamples, query.DataSamplesQuery);
        this.commandBuilder.Unindent();
        this.commandBuilder.WriteCloseParenthesis();
        this.commandBuilder.WriteLine();
        this.commandBuilder.Unindent();
        // A status record matches a sample only when both its forecast id and its time match.
        if (query.DataSamplesQuery.IncludeRecordByStatus)
        {
            this.commandBuilder.WriteKeyword("LEFT OUTER");
            this.commandBuilder.WriteKeyword("JOIN");
            this.commandBuilder.WriteLine();
            this.commandBuilder.Indent();
            this.commandBuilder.WriteTable(this.tables.DataSamples.RecordByStatus.Name);
            this.commandBuilder.WriteSpace();
            this.commandBuilder.WriteKeyword("ON");
            this.commandBuilder.WriteOpenParenthesis();
            this.commandBuilder.WriteColumn(this.tables.DataSamples.ForecastIdColumn, this.tables.DataSamples.Name);
            this.commandBuilder.WriteOperator("=");
            this.commandBuilder.WriteColumn(this.tables.DataSamples.ForecastIdColumn, this.tables.DataSamples.RecordByStatus.Name);
            this.commandBuilder.WriteOperator("AND");
            this.commandBuilder.WriteColumn(this.tables.DataSamples.TimeColumn, this.tables.DataSamples.Name);
            this.commandBuilder.WriteOperator("=");
            this.commandBuilder.WriteColumn(this.tables.DataSamples.RecordByStatus.TimeColumn, this.tables.DataSamples.RecordByStatus.Name);
            this.commandBuilder.WriteCloseParenthesis();
            this.commandBuilder.WriteLine();
            this.commandBuilder.Unindent();
        }

        // Closes the last of the indents opened after FROM, leaving the indent level balanced.
        this.commandBuilder.Unindent();
    }

    /// <summary>
    /// Keeps only forecasts of this instance whose time equals query.Time, so every returned row,
    /// with or without a sample, belongs to that forecast.
    /// </summary>
    private void BuildWhereClause(TimeSeriesForecastDataIntervalQuery query, int instanceId)
    {
        this.commandBuilder!.WriteLine("WHERE");
        this.commandBuilder.Indent();
        this.commandBuilder.Indent();
        this.commandBuilder.WriteColumn(this.tables.Forecasts.InstanceIdColumn, this.tables.Forecasts.Name);
        this.commandBuilder.WriteOperator("=");
        this.commandBuilder.WriteParameter(InstanceIdParameter, DbType.Int32, instanceId);
        this.commandBuilder.Unindent();
        this.commandBuilder.WriteLine();
        this.commandBuilder.WriteOperator("AND");
        this.commandBuilder.WriteColumn(this.tables.Forecasts.TimeColumn, this.tables.Forecasts.Name);
        this.commandBuilder.WriteOperator("=");
        this.commandBuilder.WriteParameter(ForecastTimeParameter, DbType.DateTime2, query.Time);
        this.commandBuilder.WriteLine();
        this.commandBuilder.Unindent();
    }

    /// <summary>
    /// Sorts rows by sample time, ascending by SQL default, so samples come back in time order.
    /// </summary>
    private void BuildOrderByClause()
    {
        this.commandBuilder!.WriteLine("ORDER BY");
        this.commandBuilder.Indent();
        this.commandBuilder.WriteColumn(this.tables.DataSamples.TimeColumn, this.tables.DataSamples.Name);
        this.commandBuilder.WriteLine();
        this.commandBuilder.Unindent();
    }
}
