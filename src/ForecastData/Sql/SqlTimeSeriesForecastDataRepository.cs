/*
 * Reads and writes forecast time-series data in a SQL Server database through ADO.NET commands,
 * keyed by SQL instance ids that `instanceRepository` resolves from each time series id. Each
 * public operation first calls `CheckObjectState`, so nothing works after `Dispose`. Every
 * operation opens its own connection, so calls do not share database state. Reads return data
 * samples per forecast and the forecast times per series. Saving removes duplicate times, then
 * writes the samples in blocks inside one transaction per series. Deleting status records goes
 * through one time series after another and reports progress as it goes.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using FendaVia.Em2s.Data.Sql;
using FendaVia.Em2s.Diagnostics;
using FendaVia.Em2s.TimeSeries.DataSamples;
using FendaVia.Em2s.TimeSeries.Sql;

namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql;

/// <summary>
/// Implements the forecast data repository for values of type TValue, which `valueConverter` turns
/// into stored values and back.
/// </summary>
internal sealed class SqlTimeSeriesForecastDataRepository<TValue> : ITimeSeriesForecastDataRepository<TValue>
{
    /// <summary>
    /// Every connection and command here comes from this one SQL Server factory.
    /// </summary>
    private static readonly DbProviderFactory provider = SqlClientFactory.Instance;
    private readonly IOptions<TimeSeriesForecastDataRepositoryOptions> options;
    private readonly SqlForecastDataSampleTableSetDescription tables;
    private readonly IDataSampleValueConverter<TValue> valueConverter;
    private readonly SqlTimeSeriesInstanceRepository instanceRepository;

    /// <summary>
    /// Not readonly because `Dispose` sets it to null. The null then serves as the disposed flag
    /// that `CheckObjectState` tests.
    /// </summary>
    private SqlTimeSeriesRepositoryPerformanceCounters performanceCounters;

    public SqlTimeSeriesForecastDataRepository(
        ISiteApplicationInstance application,
        IOptions<TimeSeriesForecastDataRepositoryOptions> options,
        SqlForecastDataSampleTableSetDescription tables,
        IDataSampleValueConverter<TValue> valueConverter)
    {
        ValidationHelper.IsNotNull(application, "application");
        ValidationHelper.IsNotNull(options, "options");
        ValidationHelper.IsNotNull(tables, "tables");
        ValidationHelper.IsNotNull(valueConverter, "valueConverter");

        this.options = options;
        this.tables = tables;
        this.valueConverter = valueConverter;

        // The database version is checked before the counters and instance repository are created.
        // If the check throws, no counters exist that would need disposing.
        SqlTimeSeriesRepositoryDatabase.CheckRequiredDatabaseVersion(provider, options.Value.ConnectionString, this);
        performanceCounters = new SqlTimeSeriesRepositoryPerformanceCounters(application);
        instanceRepository = new SqlTimeSeriesInstanceRepository(
            provider,
            tables.ObservedDataSamples,
            options.Value.ConnectionString);
    }

    public async Task DeleteForecastDataSamplesStatusRecordsAsync(
        TimeSeriesDataContainer dataContainer,
        TimeSeriesForecastDataSamplesStatusRecordsDeletionCriteria criteria,
        TimeSeriesDataSamplesStatusRecordsDeletionOptions options,
        CancellationToken cancellationToken = default)
    {
        // Each time series gets its own connection and delete command, so no transaction spans the
        // series. If series 3 of 5 fails, the deletes already done for series 1 and 2 remain.
        CheckObjectState();

        var progress = 0;

        foreach (var timeSeriesCriteria in criteria.TimeSeries)
        {
            var sqlTimeSeriesInstance = await instanceRepository.GetAsync(
                dataContainer,
                timeSeriesCriteria.TimeSeries.Id,
                cancellationToken).ConfigureAwait(false);
            await DeleteForecastDataSamplesStatusRecordsAsync(
                sqlTimeSeriesInstance.Id,
                timeSeriesCriteria.Criteria,
                criteria.NewUpdatedTime,
                criteria.Forecast,
                cancellationToken).ConfigureAwait(false);

            progress++;
            // Reports the count done against the total: with 4 series it reports 1/4, 2/4, 3/4 and
            // then 4/4, each after that series' delete has finished.
            options.Progress.Report(progress, criteria.TimeSeries.Count);
        }
    }

    /// <summary>
    /// Can be called more than once: the null check makes every call after the first do nothing.
    /// Any later public call then throws `ObjectDisposedException`.
    /// </summary>
    public void Dispose()
    {
        if (performanceCounters != null)
        {
            performanceCounters.Dispose();
            performanceCounters = null;
        }
    }

    public async Task<IReadOnlyList<TimeSeriesForecastDataSamples<TValue>>> GetDataSamplesAsync(
        TimeSeriesDataContainer dataContainer,
        IReadOnlyList<ITimeSeries<TValue>> timeSeries,
        TimeSeriesForecastDataIntervalQuery query,
        CancellationToken cancellationToken = default)
    {
        CheckObjectState();

        // Counts one interval query per call, not per series. The stopwatch scope times the whole
        // batch of series.
        performanceCounters.IntervalQueriesCount.Increment();

        using (new PerformanceCounterStopwatchScope(performanceCounters.IntervalQueriesAverageTimePerSecond))
        {
            var results = new TimeSeriesForecastDataSamples<TValue>[timeSeries.Count];

            // The series are queried one after another, in order, so `results[i]` always belongs
            // to `timeSeries[i]`.
            for (var index = 0; index < timeSeries.Count; index++)
            {
                results[index] = await GetDataSamplesAsync(
                    dataContainer,
                    timeSeries[index],
                    query,
                    cancellationToken).ConfigureAwait(false);
            }

            return results;
        }
    }

    /// <summary>
    /// Returns the samples of one series for the queried forecast. If the query yields no rows, it
    /// returns a result whose forecast data is null rather than an empty list.
    /// </summary>
    private async Task<TimeSeriesForecastDataSamples<TValue>> GetDataSamplesAsync(
        TimeSeriesDataContainer dataContainer,
        ITimeSeries<TValue> timeSeries,
        TimeSeriesForecastDataIntervalQuery query,
        CancellationToken cancellationToken)
    {
        var sqlTimeSeriesInstance = await instanceRepository.GetAsync(
            dataContainer,
            timeSeries.Id,
            cancellationToken).ConfigureAwait(false);

        using (var command = SqlSelectIntervalTimeSeriesForecastDataSamplesQueryBuilder.Build(
                   provider,
                   tables,
                   query,
                   sqlTimeSeriesInstance.Id))
        {
            using (var connection = provider.CreateConnection())
            {
                connection.ConnectionString = options.Value.ConnectionString;
                command.Connection = connection;

                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    // This first read moves the reader onto the first row. `ReadDataSampleAsync`
                    // then works from that current row and says through `HasMoreRows` whether any
                    // rows remain, which is how the loop below ends.
                    if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var dataSamples = new List<DataSample<TValue>>();

                        while (true)
                        {
                            var readDataSampleResult = await command.Table.ReadDataSampleAsync(
                                    reader,
                                    valueConverter,
                                    query.DataSamplesQuery,
                                    cancellationToken)
                                .ConfigureAwait(false);

                            // A read result can carry no sample. That row is skipped, but the loop
                            // goes on until `HasMoreRows` is false.
                            if (readDataSampleResult.DataSample != null)
                            {
                                dataSamples.Add(readDataSampleResult.DataSample);
                            }

                            if (!readDataSampleResult.HasMoreRows)
                            {
                                // The forecast time comes from the query, not from the rows read.
                                var forecast = new Forecast(query.Time);

                                return new TimeSeriesForecastDataSamples<TValue>(
                                    timeSeries,
                                    new ForecastDataSamples<TValue>(forecast, dataSamples));
                            }
                        }
                    }
                    else
                    {
                        return new TimeSeriesForecastDataSamples<TValue>(timeSeries, null);
                    }
                }
            }
        }
    }

    public async Task<IReadOnlyList<TimeSeriesForecasts>> GetForecastsAsync(
        TimeSeriesDataContainer dataContainer,
        IReadOnlyList<ITimeSeries> timeSeries,
        ForecastIntervalQuery query,
        CancellationToken cancellationToken = default)
    {
        CheckObjectState();

        // Maps SQL instance ids back to the caller's series. `Add` throws if two series resolve to
        // the same instance id.
        var timeSeriesIds = new Dictionary<int, ITimeSeries>(timeSeries.Count);

        foreach (var ts in timeSeries)
        {
            var sqlTimeSeriesInstance = await instanceRepository.GetAsync(dataContainer, ts.Id, cancellationToken).ConfigureAwait(false);

            timeSeriesIds.Add(sqlTimeSeriesInstance.Id, ts);
        }

        using (var command = SqlSelectTimeSeriesForecastQueryBuilder.Build(
                   provider,
                   tables.Forecasts,
                   timeSeriesIds.Keys,
                   query))
        {
            using (var connection = provider.CreateConnection())
            {
                connection.ConnectionString = options.Value.ConnectionString;
                command.Connection = connection;

                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Every requested series gets a list up front, so a series with no stored
                    // forecasts still comes back, with an empty list. `ToDictionary` throws on a
                    // duplicate series.
                    var timeSeriesForecasts = timeSeries.ToDictionary(
                        ts => ts,
                        ts => new List<Forecast>());

                    int? timeSeriesId = null;

                    // The instance id is handed to `FromRecord` only when exactly one series was
                    // requested. With several series null is passed, and `FromRecord` yields the
                    // instance id used for the lookup on the next line.
                    if (timeSeries.Count == 1)
                    {
                        timeSeriesId = timeSeriesIds.ElementAt(0).Key;
                    }

                    // The command can return several result sets. The reader drains each one
                    // before `NextResultAsync` moves it to the next.
                    do
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var forecast = SqlTimeSeriesForecast.FromRecord(reader, timeSeriesId);
                            var forecastTimeSeries = timeSeriesIds[forecast.InstanceId];

                            timeSeriesForecasts[forecastTimeSeries].Add(new Forecast(forecast.Time));
                        }
                    } while (await reader.NextResultAsync(cancellationToken).ConfigureAwait(false));

                    // The output keeps the order of the input `timeSeries`, not the order in which
                    // rows arrived.
                    return timeSeries
                        .Select(
                            ts => new TimeSeriesForecasts(
                                ts,
                                timeSeriesForecasts[ts]))
                        .ToArray();
                }
            }
        }
    }

    private async Task DeleteForecastDataSamplesStatusRecordsAsync(
        int instanceId,
        DataSamplesStatusRecordsDeletionCriteria criteria,
        DateTime newUpdatedTime,
        Forecast forecast,
        CancellationToken cancellationToken)
    {
        // The connection is opened before the command is built, because the builder takes the open
        // connection rather than the provider.
        using (var connection = provider.CreateConnection())
        {
            connection.ConnectionString = options.Value.ConnectionString;
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            using (var command = SqlDeleteDataSamplesStatusRecordsCommand.Build(
                       connection,
                       tables.DataSamples,
                       instanceId,
                       criteria,
                       newUpdatedTime,
                       forecast.Time))
            {
                await command.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Saves each series on its own. Series with no samples get an empty saved list and never touch
    /// the database or the instance lookup.
    /// </summary>
    public async Task<SavedForecastDataSamplesResult<TValue>> SaveDataSamplesAsync(
        TimeSeriesDataContainer dataContainer,
        IReadOnlyList<TimeSeriesForecastDataSamples<TValue>> timeSeriesForecastDataSamples,
        CancellationToken cancellationToken = default)
    {
        CheckObjectState();

        var results = new List<SavedTimeSeriesForecastDataSamples<TValue>>(
            timeSeriesForecastDataSamples.Count);

        foreach (var forecastDataSamples in timeSeriesForecastDataSamples)
        {
            if (forecastDataSamples.Forecast.DataSamples.Count > 0)
            {
                // remove duplicating data samples by time - saving does not allow duplicating by time

                var dataSamples = new Dictionary<DateTime, DataSample<TValue>>(forecastDataSamples.Forecast.DataSamples.Count);

                var sqlTimeSeriesInstance = await instanceRepository.GetAsync(
                    dataContainer, forecastDataSamples.TimeSeries.Id,
                    cancellationToken).ConfigureAwait(false);

                foreach (var dataSample in forecastDataSamples.Forecast.DataSamples)
                {
                    // Keeps one sample per time, the one with the latest `UpdatedTime`. For
                    // example, samples at 10:00 updated at 08:00 and at 09:00 leave only the 09:00
                    // one. On equal `UpdatedTime` the first one seen stays.
                    if (!dataSamples.ContainsKey(dataSample.Time))
                    {
                        dataSamples.Add(dataSample.Time, dataSample);
                    }
                    else
                    {
                        if (dataSamples[dataSample.Time].UpdatedTime < dataSample.UpdatedTime)
                        {
                            dataSamples[dataSample.Time] = dataSample;
                        }
                    }
                }

                var timeToSavedDataSample = new Dictionary<DateTime, DataSample<TValue>>(dataSamples.Values.Count);

                // Counts and times one saving query per non-empty series, not per call.
                performanceCounters.SavingQueriesCount.Increment();

                using (new PerformanceCounterStopwatchScope(performanceCounters.SavingQueriesAverageTimePerSecond))
                {
                    using (var connection = provider.CreateConnection())
                    {
                        connection.ConnectionString = options.Value.ConnectionString;
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                        // All blocks of one series share this transaction, so the series is saved
                        // wholly or not at all. If a block throws, `Commit` is never reached and
                        // disposing the transaction rolls it back.
                        using (var transaction = connection.BeginTransaction())
                        {
                            using (var command =
                                   SqlSaveDataSamplesCommandBuilder.Build(
                                       provider,
                                       tables.DataSamples,
                                       sqlTimeSeriesInstance.Id,
                                       forecastDataSamples.Forecast.Forecast.Time,
                                       false))
                            {
                                command.Transaction = transaction;

                                // Splits the deduplicated samples into blocks of
                                // `BlockSizeDataSamplesSaving`. For example, 250 samples with a
                                // block size of 100 are sent as blocks of 100, 100 and 50 through
                                // the same command.
                                foreach (var dataSamplesBlock in dataSamples.Values.Split(
                                             options.Value.BlockSizeDataSamplesSaving))
                                {
                                    var savedDataSamples =
                                        await command
                                            .ExecuteAsync(dataSamplesBlock, valueConverter, cancellationToken)
                                            .ConfigureAwait(false);

                                    foreach (var dataSample in savedDataSamples)
                                    {
                                        // `Add` throws if the command returns two samples with the
                                        // same time, across all blocks together.
                                        timeToSavedDataSample.Add(dataSample.Time, dataSample);
                                    }
                                }
                            }

                            transaction.Commit();
                        }

                        connection.Close();
                    }
                }

                var resultDataSamples =
                    new List<SavedDataSample<TValue>>(dataSamples.Values.Count);

                // Pairs each deduplicated input with what the database returned for that time. If
                // nothing came back for a time, the input sample stands in as its own saved form.
                foreach (var dataSample in dataSamples.Values)
                {
                    if (timeToSavedDataSample.TryGetValue(dataSample.Time, out var savedDataSample))
                    {
                        resultDataSamples.Add(
                            new SavedDataSample<TValue>(
                                dataSample,
                                savedDataSample));
                    }
                    else
                    {
                        resultDataSamples.Add(
                            new SavedDataSample<TValue>(
                                dataSample,
                                dataSample));
                    }
                }

                results.Add(
                    new SavedTimeSeriesForecastDataSamples<TValue>(
                        forecastDataSamples.TimeSeries,
                        forecastDataSamples.Forecast.Forecast,
                        resultDataSamples));
            }
            else
            {
                results.Add(new SavedTimeSeriesForecastDataSamples<TValue>(
                    forecastDataSamples.TimeSeries,
                    forecastDataSamples.Forecast.Forecast,
                    Array.Empty<SavedDataSample<TValue>>()));
            }
        }

        return new SavedForecastDataSamplesResult<TValue>(results);
    }

    /// <summary>
    /// Throws once `Dispose` has cleared the performance counters, so no method uses a disposed
    /// repository.
    /// </summary>
    private void CheckObjectState()
    {
        if (performanceCounters == null)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
