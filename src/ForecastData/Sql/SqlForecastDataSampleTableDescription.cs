/*
 * Describes the forecast data sample table, which adds a forecast id column to the common data
 * sample columns. It reads rows that may carry no sample, and it supplies the forecast variant of
 * the add procedure.
 */
namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql;

using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.DataSamples;
using FendaVia.Em2s.TimeSeries.Sql;

[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Exposing entire description for better readability.")]
internal sealed class SqlForecastDataSampleTableDescription : SqlDataSampleTableDescription
{
    public SqlForecastDataSampleTableDescription(ISqlDataSampleTableSetDescription tables)
        : base(tables, "TimeSeriesForecastDataSample")
    {
        ValidationHelper.IsNotNull(tables, nameof(tables));
    }

    /// <summary>
    /// The interval query builder joins this column against the forecast table's id column, and it
    /// also matches sample rows to status records on it.
    /// </summary>
    public string ForecastIdColumn => "ForecastId";

    public override async Task<SqlDataSampleReaderResult<TValue>> ReadDataSampleAsync<TValue>(
        DbDataReader reader,
        IDataSampleValueConverter<TValue> valueConverter,
        TimeSeriesQueryBase query,
        CancellationToken cancellationToken)
    {
        // A null first column means the row holds no sample, as happens for a forecast with no
        // matching samples in the left outer join. No sample is built, and the result records only
        // whether the reader moved on to another row.
        if (reader.IsDBNull(0))
        {
            return new SqlDataSampleReaderResult<TValue>(null, await reader.ReadAsync(cancellationToken).ConfigureAwait(false));
        }
        else
        {
            return await base.ReadDataSampleAsync<TValue>(reader, valueConverter, query, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ties this table to the forecast add procedure, so its name follows the table set's value
    /// type.
    /// </summary>
    protected override SqlAddDataSamplesStoredProcedure CreateStoredProcedure(ISqlDataSampleTableSetDescription tables)
    {
        return new SqlAddForecastDataSamplesStoredProcedure(tables, this);
    }
}
