/*
 * Reads stored data samples for a list of time series from a history table and supports no other
 * repository operation: the write, delete and property methods throw NotSupportedException. Each
 * series is handled in turn. The instance repository resolves the series to its stored instance, a
 * query builder makes an instant or interval select keyed by that instance's Id, and the private
 * helper runs the command on its own connection. That helper turns every returned row into a
 * sample through the table description and the value converter. All commands come from the shared
 * SqlClient provider and use one connection string.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using FendaVia.Em2s.TimeSeries.DataSamples;

namespace FendaVia.Em2s.TimeSeries.Sql;

internal class HistoryTimeSeriesSqlRepository<TValue> : ITimeSeriesRepository<TValue>
{
    /// <summary>
    /// One message shared by every unsupported operation below.
    /// </summary>
    private const string NotSupportedOperationErrorMessage = "Operation not supported in history context";

    /// <summary>
    /// The SqlClient factory is used to create every connection here and is also passed to the
    /// query builders and the instance repository, so all commands target SQL Server.
    /// </summary>
    private static readonly DbProviderFactory Provider = SqlClientFactory.Instance;

    private readonly string                                      connectionString;
    /// <summary>
    /// Maps a time series Id within a data container to its stored instance, whose Id is the key
    /// used to select history rows.
    /// </summary>
    private readonly SqlTimeSeriesInstanceRepository             instanceRepository;
    /// <summary>
    /// Supplies the history table's layout to the query builders and turns each result row into a
    /// DataSample.
    /// </summary>
    private readonly HistoryDataSampleSqlTableDescription        table;
    private readonly IDataSampleValueConverter<TValue> converter;

    public HistoryTimeSeriesSqlRepository(IOptions<TimeSeriesRepositoryOptions> options, HistoryDataSampleSqlTableDescription table, IDataSampleValueConverter<TValue> converter)
    {
        connectionString           = options.Value.ConnectionString;
        this.table                 = table;
        this.converter             = converter;
        // The instance repository gets the same provider and connection string and opens its own
        // connections, separate from the ones the helper opens.
        instanceRepository         = new SqlTimeSeriesInstanceRepository(Provider, SqlDataSampleTableSetDescription.Double.DataSamples, options.Value.ConnectionString);
    }

    /// <summary>
    /// result[i] always belongs to timeSeries[i]. Each series costs one instance lookup plus one
    /// select, run one after another, and an empty list returns an empty array without touching the
    /// database.
    /// </summary>
    public async Task<IReadOnlyList<TimeSeriesDataSamples<TValue>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<TValue>> timeSeries, InstantTimeSeriesQuery query, CancellationToken cancellationToken = default)
    {
        ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        ValidationHelper.IsNotNull(query,      nameof(query));
        // A query without a SnapshotTime is rejected before any lookup or select runs.
        ValidationHelper.IsNotNull(query.SnapshotTime, nameof(query.SnapshotTime));

        var result = new TimeSeriesDataSamples<TValue>[timeSeries.Count];

        for (var i = 0; i < timeSeries.Count; i++)
        {
            var instance = await instanceRepository.GetAsync(dataContainer, timeSeries[i].Id, cancellationToken).ConfigureAwait(false);

            // The using declaration disposes the command at the end of each iteration, after the
            // helper has read all of its rows.
            using var command = HistoryDataSamplesInstantTimeSelectSqlQueryBuilder.Build(Provider, table, query, instance.Id);
            result[i] = await GetDataSamplesAsync(timeSeries[i], command, cancellationToken, query).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Same flow as the instant overload, but the select is built from an interval query by the
    /// interval builder.
    /// </summary>
    public async Task<IReadOnlyList<TimeSeriesDataSamples<TValue>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<TValue>> timeSeries, IntervalTimeSeriesQuery query, CancellationToken cancellationToken = default)
    {
        ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        ValidationHelper.IsNotNull(query, nameof(query));
        ValidationHelper.IsNotNull(query.SnapshotTime, nameof(query.SnapshotTime));

        var result = new TimeSeriesDataSamples<TValue>[timeSeries.Count];

        for (var i = 0; i < timeSeries.Count; i++)
        {
            var instance = await instanceRepository.GetAsync(dataContainer, timeSeries[i].Id, cancellationToken).ConfigureAwait(false);

            using var command = HistoryDataSamplesIntervalTimeSelectSqlQueryBuilder.Build(Provider, table, query, instance.Id);
            result[i] = await GetDataSamplesAsync(timeSeries[i], command, cancellationToken, query).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// These members are not async, so the exception is thrown at the call itself instead of being
    /// returned as a faulted task.
    /// </summary>
    public Task<DeletedDataSamplesResult> DeleteDataSamplesAsync(TimeSeriesDataContainer dataContainer, TimeSeriesDataSamplesDeletionCriteria criteria, TimeSeriesDataSamplesDeletionOptions options, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(NotSupportedOperationErrorMessage);

    public Task DeleteDataSamplesStatusRecordsAsync(TimeSeriesDataContainer dataContainer, TimeSeriesDataSamplesStatusRecordsDeletionCriteria criteria, TimeSeriesDataSamplesStatusRecordsDeletionOptions options, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(NotSupportedOperationErrorMessage);

    public Task<ITimeSeriesProperties> GetPropertiesAsync(TimeSeriesDataContainer dataContainer, ITimeSeries<TValue> timeSeries, CancellationToken cancellationToken = default)
            => throw new NotSupportedException(NotSupportedOperationErrorMessage);

    public Task<SavedDataSamplesResult<TValue>> SaveDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<TimeSeriesDataSamples<TValue>> timeSeriesDataSamples, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(NotSupportedOperationErrorMessage);

    public Task SavePropertiesAsync(TimeSeriesDataContainer dataContainer, ITimeSeries<TValue> timeSeries, ITimeSeriesPersistableProperties properties, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(NotSupportedOperationErrorMessage);

    /// <summary>
    /// Attaches the caller's command to a new connection, opens it and reads every row. The using
    /// blocks close the reader and connection even on an exception or cancellation, while disposing
    /// the command is left to the caller.
    /// </summary>
    private async Task<TimeSeriesDataSamples<TValue>> GetDataSamplesAsync(ITimeSeries<TValue> timeSeries, DbCommand command, CancellationToken cancellationToken, TimeSeriesQueryBase query)
    {
        var result = new List<DataSample<TValue>>();

        using (var connection = Provider.CreateConnection())
        {
            connection.ConnectionString = connectionString;
            command.Connection = connection;

            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Samples keep the row order of the query, and a query with no rows yields a
                    // wrapper around an empty list.
                    result.Add(table.ReadDataSample(reader, converter, query));
                }
            }
        }

        return new TimeSeriesDataSamples<TValue>(timeSeries, result);
    }
}
