/*
 * Reads, saves and deletes time series data samples in a SQL Server store, and reads and writes
 * per-series instance properties, for one sample value type. Most public operations check the
 * object is not disposed, then resolve each series id to its SQL instance through
 * instanceRepository, then open a new connection for the database work. After saves and deletes,
 * instances whose stored first or last sample time may have moved are passed to
 * instanceRepository.RefreshAsync. Disposal releases the performance counters, and a null counters
 * field is the disposed marker checked by CheckObjectState.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.FeatureManagement;
using FendaVia.Em2s.Diagnostics;
using FendaVia.Em2s.Diagnostics.Metrics;
using FendaVia.Em2s.TimeSeries.DataSamples;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Each public operation opens and closes its own connections rather than holding one open, so
    /// the object carries no connection state between calls. Only the performance counters need
    /// disposal.
    /// </summary>
    internal sealed class SqlTimeSeriesRepository<TValue> : ITimeSeriesRepository<TValue>, IDisposable
    {
        /// <summary>
        /// Pairs the SQL instance id, resolved before deletion starts, with the caller's deletion
        /// request. The concurrent delete tasks then need no further instance lookups.
        /// </summary>
        private sealed class TimeSeriesToDelete
        {
            private readonly int instanceId;

            private readonly TimeSeriesDataSamplesDeletion timeSeriesCriteria;

            /// <summary>
            /// Rejects an invalid instance id or a null request through ValidationHelper before
            /// storing them.
            /// </summary>
            public TimeSeriesToDelete(int instanceId, TimeSeriesDataSamplesDeletion timeSeriesCriteria)
            {
                ValidationHelper.IsValidId(instanceId, nameof(instanceId));
                ValidationHelper.IsNotNull(timeSeriesCriteria, nameof(timeSeriesCriteria));

                this.instanceId = instanceId;
                this.timeSeriesCriteria = timeSeriesCriteria;
            }
                        
            /// <summary>
            /// Used later as the key that matches each deletion result back to its criteria entry.
            /// </summary>
            public ITimeSeries TimeSeries
            {
                get
                {
                    return timeSeriesCriteria.TimeSeries;
                }
            }

            public int InstanceId
            {
                get
                {
                    return instanceId;
                }
            }

            public DataSamplesDeletionCriteria Criteria
            {
                get
                {
                    return timeSeriesCriteria.Criteria;
                }
            }
        }

        /// <summary>
        /// All connections and commands come from this SqlClient factory, which is also passed to
        /// the command and query builders.
        /// </summary>
        private static readonly DbProviderFactory provider = Microsoft.Data.SqlClient.SqlClientFactory.Instance;

        private readonly IOptions<TimeSeriesRepositoryOptions> options;

        private readonly SqlDataSampleTableSetDescription tables;

        private readonly IDataSampleValueConverter<TValue> valueConverter;

        private readonly SqlTimeSeriesInstanceRepository instanceRepository;

        private readonly IFeatureManager featureManager;

        private readonly SqlTimeSeriesPerformanceInstrumentation sqlTimeSeriesInstrumentation;

        /// <summary>
        /// Not readonly because Dispose sets it to null, and that null is how CheckObjectState
        /// detects disposal.
        /// </summary>
        private SqlTimeSeriesRepositoryPerformanceCounters performanceCounters;

        /// <summary>
        /// The database version check runs right after argument validation and before counters and
        /// the instance repository are created, so a failing check leaves nothing to dispose. The
        /// connection string is read from options here for the instance repository, and read again
        /// from options.Value on each operation below.
        /// </summary>
        public SqlTimeSeriesRepository(ISiteApplicationInstance application, IOptions<TimeSeriesRepositoryOptions> options, SqlDataSampleTableSetDescription tables, IDataSampleValueConverter<TValue> valueConverter)
        {
            ValidationHelper.IsNotNull(application, nameof(application));
            ValidationHelper.IsNotNull(options, nameof(options));
            ValidationHelper.IsNotNull(tables, nameof(tables));
            ValidationHelper.IsNotNull(valueConverter, nameof(valueConverter));

            this.tables = tables;
            this.valueConverter = valueConverter;
            this.options = options;

            SqlTimeSeriesRepositoryDatabase.CheckRequiredDatabaseVersion(provider, options.Value.ConnectionString, this);

            performanceCounters = new SqlTimeSeriesRepositoryPerformanceCounters(application);

            instanceRepository = new SqlTimeSeriesInstanceRepository(provider, tables.DataSamples, options.Value.ConnectionString);

            featureManager = application.GetService<IFeatureManager>();

            sqlTimeSeriesInstrumentation = application.GetService<SqlTimeSeriesPerformanceInstrumentation>();
        }

        /// <summary>
        /// Series are queried one after another, not in parallel. Each result sits at the same
        /// index as its input series, and one stopwatch scope times the whole batch. An empty list
        /// yields an empty array without touching the database.
        /// </summary>
        public async Task<IReadOnlyList<TimeSeriesDataSamples<TValue>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<TValue>> timeSeries, InstantTimeSeriesQuery query, CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
            ValidationHelper.IsNotNull(query, nameof(query));

            CheckObjectState();

            using (new InstantQueryStopwatchScope(sqlTimeSeriesInstrumentation))
            {
                TimeSeriesDataSamples<TValue>[] results = new TimeSeriesDataSamples<TValue>[timeSeries.Count];
                for (int index = 0; index < timeSeries.Count; index++)
                {
                    results[index] = await GetDataSamplesAsync(dataContainer, timeSeries[index], query, cancellationToken)
                        .ConfigureAwait(false);
                }

                return results;
            }
        }

        /// <summary>
        /// Same flow as the instant-query overload, but timed by the interval-query scope and built
        /// with the interval query builder.
        /// </summary>
        public async Task<IReadOnlyList<TimeSeriesDataSamples<TValue>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<TValue>> timeSeries, IntervalTimeSeriesQuery query, CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
            ValidationHelper.IsNotNull(query, nameof(query));

            CheckObjectState();

            using (new IntervalQueryStopwatchScope(sqlTimeSeriesInstrumentation))
            {
                TimeSeriesDataSamples<TValue>[] results = new TimeSeriesDataSamples<TValue>[timeSeries.Count];
                for (int index = 0; index < timeSeries.Count; index++)
                {
                    results[index] = await GetDataSamplesAsync(dataContainer, timeSeries[index], query, cancellationToken)
                        .ConfigureAwait(false);
                }

                return results;
            }
        }

        /// <summary>
        /// For each series: remove duplicate sample times, write the samples in blocks inside one
        /// transaction, pair each sample with what the store reports back, then refresh the
        /// instance if the saved time range reaches beyond its stored bounds. Series are processed
        /// in input order and one result is added per input series.
        /// </summary>
        public async Task<SavedDataSamplesResult<TValue>> SaveDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<TimeSeriesDataSamples<TValue>> timeSeriesDataSamples, CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeriesDataSamples, nameof(timeSeriesDataSamples));

            CheckObjectState();

            // The feature flag is read once per call and passed to the command builder for every
            // series in the batch.
            bool disableTimeSeriesDataSampleChangesetOnSave = await featureManager.IsEnabledAsync("DisableTimeSeriesDataSampleChangesetOnSave");

            List<SavedTimeSeriesDataSamples<TValue>> results = new List<SavedTimeSeriesDataSamples<TValue>>(timeSeriesDataSamples.Count);
            foreach (TimeSeriesDataSamples<TValue> timeSeriesDataSamplesToSave in timeSeriesDataSamples)
            {
                // A series with no samples skips the instance lookup and all database work. It
                // still gets an empty result entry further down.
                if (timeSeriesDataSamplesToSave.DataSamples.Count > 0)
                {
                    Dictionary<DateTime, DataSample<TValue>> dataSamplesByTime = new Dictionary<DateTime, DataSample<TValue>>(timeSeriesDataSamplesToSave.DataSamples.Count);
                    
                    // The range starts inverted, maximum as first and minimum as last, so the
                    // first distinct sample time sets both bounds.
                    DateTime firstTime = DateTimeHelper.UtcMaxValueInSeconds;
                    DateTime lastTime = DateTimeHelper.UtcMinValueInSeconds;

                    // The instance is fetched before writing because its stored first and last
                    // times are compared with this batch's range after the save.
                    SqlTimeSeriesInstance timeSeriesInstance = await instanceRepository.GetAsync(dataContainer, timeSeriesDataSamplesToSave.TimeSeries.Id, cancellationToken)
                        .ConfigureAwait(false);

                    foreach (DataSample<TValue> dataSample in timeSeriesDataSamplesToSave.DataSamples)
                    {
                        // For duplicate times, only the sample with the strictly later UpdatedTime
                        // replaces the kept one, so on equal UpdatedTime the earlier one in the
                        // input wins. Example: 10:00 updated at 1, 10:00 updated at 3, and 10:05
                        // keep the 10:00 sample updated at 3 plus 10:05, giving first 10:00 and
                        // last 10:05.
                        if (dataSamplesByTime.ContainsKey(dataSample.Time))
                        {
                            if (dataSamplesByTime[dataSample.Time].UpdatedTime < dataSample.UpdatedTime)
                            {
                                dataSamplesByTime[dataSample.Time] = dataSample;
                            }
                        }
                        else
                        {
                            dataSamplesByTime.Add(dataSample.Time, dataSample);
                            if (dataSample.Time < firstTime)
                            {
                                firstTime = dataSample.Time;
                            }

                            if (dataSample.Time > lastTime)
                            {
                                lastTime = dataSample.Time;
                            }
                        }
                    }

                    // Keyed by time for the pairing step. Add throws on a repeated key, so each
                    // time must come back from the command at most once across all blocks.
                    Dictionary<DateTime, DataSample<TValue>> modifiedDataSamplesByTime = new Dictionary<DateTime, DataSample<TValue>>(dataSamplesByTime.Values.Count);

                    // The counter is incremented per non-empty series before the query runs, so
                    // saves that later fail are counted too.
                    PerformanceCounterExtensions.Increment(performanceCounters.SavingQueriesCount);
                    using (new SavingQueryStopWatchScope(sqlTimeSeriesInstrumentation))
                    {
                        using (DbConnection connection = provider.CreateConnection())
                        {
                            connection.ConnectionString = options.Value.ConnectionString;

                            await connection.OpenAsync(cancellationToken)
                                .ConfigureAwait(false);

                            // One transaction per series. If any block throws before Commit, the
                            // transaction is disposed uncommitted and this series' earlier blocks
                            // roll back, while series committed earlier in the loop stay saved.
                            using (DbTransaction transaction = connection.BeginTransaction())
                            {
                                // The command is built once per series and reused for every block,
                                // with the transaction assigned before the first execution.
                                using (SqlSaveDataSamplesCommand command = SqlSaveDataSamplesCommandBuilder.Build(provider, tables.DataSamples, timeSeriesInstance.Id, null, disableTimeSeriesDataSampleChangesetOnSave))
                                {
                                    command.Transaction = transaction;

                                    // The deduplicated samples are split by
                                    // BlockSizeDataSamplesSaving, and each block is one execution
                                    // of the same command inside the same transaction.
                                    foreach (IReadOnlyList<DataSample<TValue>> block in dataSamplesByTime.Values.Split(options.Value.BlockSizeDataSamplesSaving))
                                    {
                                        // Only the samples the command returns are recorded as
                                        // modified. Samples it does not return are treated below
                                        // as stored unchanged.
                                        foreach (DataSample<TValue> modifiedDataSample in await command.ExecuteAsync<TValue>(block, valueConverter, cancellationToken)
                                            .ConfigureAwait(false))
                                        {
                                            modifiedDataSamplesByTime.Add(modifiedDataSample.Time, modifiedDataSample);
                                        }
                                    }
                                }

                                transaction.Commit();
                            }

                            connection.Close();
                        }
                    }

                    // Each deduplicated sample becomes a pair of requested and stored sample.
                    // Where the command returned nothing for that time, the requested sample
                    // stands for both.
                    List<SavedDataSample<TValue>> savedDataSamples = new List<SavedDataSample<TValue>>(dataSamplesByTime.Values.Count);
                    foreach (DataSample<TValue> dataSample in dataSamplesByTime.Values)
                    {
                        if (modifiedDataSamplesByTime.TryGetValue(dataSample.Time, out DataSample<TValue> modifiedDataSample))
                        {
                            savedDataSamples.Add(new SavedDataSample<TValue>(dataSample, modifiedDataSample));
                        }
                        else
                        {
                            savedDataSamples.Add(new SavedDataSample<TValue>(dataSample, dataSample));
                        }
                    }

                    results.Add(new SavedTimeSeriesDataSamples<TValue>(timeSeriesDataSamplesToSave.TimeSeries, savedDataSamples));

                    if (dataSamplesByTime.Values.Count > 0)
                    {
                        // A refresh is needed when the instance has no stored bound or this batch
                        // reaches outside it. Example: stored 08:00–12:00 and saved 07:30–09:00
                        // means 07:30 is earlier, so refresh. Saving 09:00–11:00 lies inside the
                        // bounds, so no refresh. Unlike deletion, the refresh runs per series
                        // immediately.
                        bool refreshInstance = false;
                        if (timeSeriesInstance.FirstDataSampleTime.HasValue)
                        {
                            if (firstTime < timeSeriesInstance.FirstDataSampleTime.Value)
                            {
                                refreshInstance = true;
                            }
                        }
                        else
                        {
                            refreshInstance = true;
                        }


                        if (timeSeriesInstance.LastDataSampleTime.HasValue)
                        {
                            if (lastTime > timeSeriesInstance.LastDataSampleTime.Value)
                            {
                                refreshInstance = true;
                            }
                        }
                        else
                        {
                            refreshInstance = true;
                        }

                        if (refreshInstance)
                        {
                            await instanceRepository.RefreshAsync(dataContainer, new SqlTimeSeriesInstance[] { timeSeriesInstance }, cancellationToken)
                                .ConfigureAwait(false);
                        }
                    }

                }
                else
                {
                    // Empty series still produce an entry, so the result has one entry per input
                    // series in input order.
                    results.Add(new SavedTimeSeriesDataSamples<TValue>(timeSeriesDataSamplesToSave.TimeSeries, Array.Empty<SavedDataSample<TValue>>()));
                }
            }

            return new SavedDataSamplesResult<TValue>(results);
        }

        /// <summary>
        /// All instances are resolved one by one first, then every series is deleted concurrently,
        /// each on its own connection and with no shared transaction. If one task fails, the
        /// others' deletions still happen, and the awaited WhenAll throws. Instances whose bounds
        /// may be gone are refreshed in a single call at the end.
        /// </summary>
        public async Task<DeletedDataSamplesResult> DeleteDataSamplesAsync(TimeSeriesDataContainer dataContainer, TimeSeriesDataSamplesDeletionCriteria criteria, TimeSeriesDataSamplesDeletionOptions options, CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(criteria, nameof(criteria));
            ValidationHelper.IsNotNull(options, nameof(options));

            CheckObjectState();

            IList<TimeSeriesToDelete> timeSeriesToDelete = new List<TimeSeriesToDelete>();
            List<DeletedTimeSeriesDataSamplesResult> deleted = new List<DeletedTimeSeriesDataSamplesResult>();
            foreach (TimeSeriesDataSamplesDeletion timeSeriesCriteria in criteria.TimeSeries)
            {
                SqlTimeSeriesInstance timeSeriesInstance = await instanceRepository.GetAsync(dataContainer, timeSeriesCriteria.TimeSeries.Id, cancellationToken)
                    .ConfigureAwait(false);

                timeSeriesToDelete.Add(new TimeSeriesToDelete(timeSeriesInstance.Id, timeSeriesCriteria));
            }

            // WhenAll returns results in the same order as the criteria list.
            IReadOnlyList<DeletedTimeSeriesDataSamplesResult> results = await Task
                .WhenAll(timeSeriesToDelete.Select(ts => DeleteDataSamplesAsync(ts, cancellationToken)))
                .ConfigureAwait(false);
            deleted.AddRange(results);

            // ToDictionary throws if the same series appears twice in the criteria, and that
            // happens after the deletions have already run.
            IDictionary<ITimeSeries, DeletedTimeSeriesDataSamplesResult> deletedTimeSeries = results.ToDictionary(r => r.TimeSeries);

            // Instances are collected here so that all refreshes go through one RefreshAsync call
            // after the loop.
            HashSet<SqlTimeSeriesInstance> timeSeriesInstancesToRefresh = new HashSet<SqlTimeSeriesInstance>();

            foreach (TimeSeriesDataSamplesDeletion timeSeriesCriteria in criteria.TimeSeries)
            {
                if (deletedTimeSeries.TryGetValue(timeSeriesCriteria.TimeSeries, out DeletedTimeSeriesDataSamplesResult result))
                {
                    // Only series that actually lost rows are considered, and the instance is
                    // fetched again to read its current stored bounds.
                    if (result.Count > 0)
                    {
                        SqlTimeSeriesInstance timeSeriesInstance = await instanceRepository.GetAsync(dataContainer, result.TimeSeries.Id, cancellationToken)
                            .ConfigureAwait(false);

                        bool refreshInstance = false;

                        // A stored bound may now point at a deleted sample only if the deleted
                        // interval contains it. Example: stored 08:00–12:00 with a deleted
                        // interval around 11:00–13:00 contains 12:00, so refresh. An interval of
                        // 09:00–10:00 contains neither bound, so skip.
                        IntervalTime intervalTime = timeSeriesCriteria.Criteria.IntervalTime;

                        if (timeSeriesInstance.FirstDataSampleTime.HasValue)
                        {
                            if (intervalTime.Contains(timeSeriesInstance.FirstDataSampleTime.Value))
                            {
                                refreshInstance = true;
                            }
                        }

                        if (timeSeriesInstance.LastDataSampleTime.HasValue)
                        {
                            if (intervalTime.Contains(timeSeriesInstance.LastDataSampleTime.Value))
                            {
                                refreshInstance = true;
                            }
                        }

                        if (refreshInstance)
                        {
                            timeSeriesInstancesToRefresh.Add(timeSeriesInstance);
                        }
                    }
                }
            }

            if (timeSeriesInstancesToRefresh.Count > 0)
            {
                await instanceRepository.RefreshAsync(dataContainer, timeSeriesInstancesToRefresh, cancellationToken)
                    .ConfigureAwait(false);
            }

            return new DeletedDataSamplesResult(deleted);
        }

        /// <summary>
        /// No arguments are validated here. Series are processed sequentially, each on its own
        /// connection. Every series touched is queued for refresh, whatever was removed. An
        /// exception stops the loop before the final refresh, leaving earlier series processed but
        /// not refreshed.
        /// </summary>
        public async Task DeleteDataSamplesStatusRecordsAsync(TimeSeriesDataContainer dataContainer, TimeSeriesDataSamplesStatusRecordsDeletionCriteria criteria, TimeSeriesDataSamplesStatusRecordsDeletionOptions options, CancellationToken cancellationToken = default)
        {
            CheckObjectState();

            int progress = 0;
            HashSet<SqlTimeSeriesInstance> timeSeriesInstancesToRefresh = new HashSet<SqlTimeSeriesInstance>();
            foreach (TimeSeriesDataSamplesStatusRecordsDeletion timeSeriesCriteria in criteria.TimeSeries)
            {
                SqlTimeSeriesInstance timeSeriesInstance = await instanceRepository.GetAsync(dataContainer, timeSeriesCriteria.TimeSeries.Id, cancellationToken)
                    .ConfigureAwait(false);

                timeSeriesInstancesToRefresh.Add(timeSeriesInstance);

                await DeleteDataSamplesStatusRecordsAsync(timeSeriesInstance.Id, timeSeriesCriteria.Criteria, criteria.NewUpdatedTime, cancellationToken)
                    .ConfigureAwait(false);

                ++progress;

                // Progress is reported after each series as done out of total. With three series,
                // the reports are 1 of 3, 2 of 3, then 3 of 3.
                options.Progress.Report(progress, criteria.TimeSeries.Count);
            }

            if (timeSeriesInstancesToRefresh.Count > 0)
            {
                await instanceRepository.RefreshAsync(dataContainer, timeSeriesInstancesToRefresh, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes only when LastComputeTime or LockTime differs from the instance values, so
        /// unchanged properties cost no database round trip. The new values are assigned onto the
        /// fetched instance object before the update runs. This method does not call
        /// CheckObjectState.
        /// </summary>
        public async Task SavePropertiesAsync(TimeSeriesDataContainer dataContainer, ITimeSeries<TValue> timeSeries, ITimeSeriesPersistableProperties properties, CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
            ValidationHelper.IsNotNull(properties, nameof(properties));

            SqlTimeSeriesInstance timeSeriesInstance = await instanceRepository.GetAsync(dataContainer, timeSeries.Id, cancellationToken)
                .ConfigureAwait(false);

            if ((timeSeriesInstance.LastComputeTime != properties.LastComputeTime) || (timeSeriesInstance.LockTime != properties.LockTime))
            {
                timeSeriesInstance.LastComputeTime = properties.LastComputeTime;
                timeSeriesInstance.LockTime = properties.LockTime;

                using (DbCommand command = SqlUpdateTimeSeriesInstanceCommandBuilder.Build(provider, timeSeriesInstance.Id, properties))
                {                    
                    using (DbConnection connection = provider.CreateConnection())
                    {
                        connection.ConnectionString = options.Value.ConnectionString;

                        command.Connection = connection;
                        // The command timeout is set to the connection's open timeout value.
                        command.CommandTimeout = connection.ConnectionTimeout;

                        await connection.OpenAsync(cancellationToken)
                            .ConfigureAwait(false);

                        await command.ExecuteNonQueryAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// The SQL instance itself is returned as the properties object, with no copy and no
        /// disposal check.
        /// </summary>
        public async Task<ITimeSeriesProperties> GetPropertiesAsync(TimeSeriesDataContainer dataContainer, ITimeSeries<TValue> timeSeries, CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));

            return await instanceRepository.GetAsync(dataContainer, timeSeries.Id, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Can be called more than once: later calls find the field null and do nothing. After the
        /// first call, the operations that call CheckObjectState throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (performanceCounters != null)
            {
                performanceCounters.Dispose();
                performanceCounters = null;
            }
        }

        private void CheckObjectState()
        {
            if (performanceCounters == null)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// Resolves the instance id, builds the instant SQL query for it, and delegates reading to
        /// the shared reader. The query object is disposed once reading finishes.
        /// </summary>
        private async Task<TimeSeriesDataSamples<TValue>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, ITimeSeries<TValue> timeSeries, InstantTimeSeriesQuery query, CancellationToken cancellationToken)
        {
            SqlTimeSeriesInstance timeSeriesInstance = await instanceRepository.GetAsync(dataContainer, timeSeries.Id, cancellationToken)
                .ConfigureAwait(false);

            using (SqlTimeSeriesQuery sqlQuery = SqlSelectInstantTimeSeriesQueryBuilder.Build(provider, tables, query, timeSeriesInstance.Id))
            {
                return await GetDataSamplesAsync(timeSeries, sqlQuery, query, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same as the instant variant, but built by the interval query builder.
        /// </summary>
        private async Task<TimeSeriesDataSamples<TValue>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, ITimeSeries<TValue> timeSeries, IntervalTimeSeriesQuery query, CancellationToken cancellationToken)
        {
            SqlTimeSeriesInstance timeSeriesInstance = await instanceRepository.GetAsync(dataContainer, timeSeries.Id, cancellationToken)
                .ConfigureAwait(false);

            using (SqlTimeSeriesQuery sqlQuery = SqlSelectIntervalTimeSeriesQueryBuilder.Build(provider, tables, query, timeSeriesInstance.Id))
            {
                return await GetDataSamplesAsync(timeSeries, sqlQuery, query, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shared row reader for both query kinds. The query is bound to a new connection,
        /// executed, and its rows are turned into samples in row order. An empty result set gives a
        /// series with no samples.
        /// </summary>
        private async Task<TimeSeriesDataSamples<TValue>> GetDataSamplesAsync(ITimeSeries<TValue> timeSeries, SqlTimeSeriesQuery sqlQuery, TimeSeriesQueryBase query, CancellationToken cancellationToken)
        {
            List<DataSample<TValue>> dataSamples = new List<DataSample<TValue>>();

            using (DbConnection connection = provider.CreateConnection())
            {
                connection.ConnectionString = options.Value.ConnectionString;
                sqlQuery.Connection = connection;

                await connection.OpenAsync(cancellationToken)
                    .ConfigureAwait(false);

                using (DbDataReader reader = await sqlQuery.ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    // The first ReadAsync positions the reader on row one. After that,
                    // ReadDataSampleAsync moves the reader itself and reports through HasMoreRows
                    // whether another row follows. With three rows there are three calls, and the
                    // third returns HasMoreRows false.
                    if (await reader.ReadAsync()
                        .ConfigureAwait(false))
                    {
                        SqlDataSampleReaderResult<TValue> result;
                        do
                        {
                            result = await sqlQuery.Table.ReadDataSampleAsync<TValue>(reader, valueConverter, query, cancellationToken)
                                .ConfigureAwait(false);

                            dataSamples.Add(result.DataSample);
                        }
                        while (result.HasMoreRows);
                    }
                }
            }

            return new TimeSeriesDataSamples<TValue>(timeSeries, dataSamples);
        }

        /// <summary>
        /// Each concurrent delete task gets its own connection, so no connection is shared between
        /// the tasks started by WhenAll.
        /// </summary>
        private async Task<DeletedTimeSeriesDataSamplesResult> DeleteDataSamplesAsync(TimeSeriesToDelete timeSeries, CancellationToken cancellationToken)
        {
            using (DbConnection connection = provider.CreateConnection())
            {
                connection.ConnectionString = options.Value.ConnectionString;

                await connection.OpenAsync(cancellationToken)
                    .ConfigureAwait(false);

                int deletedDataSamplesCount = await DeleteDataSamplesAsync(connection, tables.DataSamples, timeSeries, cancellationToken)
                    .ConfigureAwait(false);

                return new DeletedTimeSeriesDataSamplesResult(timeSeries.TimeSeries, deletedDataSamplesCount);
            }
        }

        private async Task DeleteDataSamplesStatusRecordsAsync(int instanceId, DataSamplesStatusRecordsDeletionCriteria criteria, DateTime newUpdatedTime, CancellationToken cancellationToken)
        {
            using (DbConnection connection = provider.CreateConnection())
            {
                connection.ConnectionString = options.Value.ConnectionString;

                await connection.OpenAsync(cancellationToken)
                    .ConfigureAwait(false);

                using (SqlDeleteDataSamplesStatusRecordsCommand command = SqlDeleteDataSamplesStatusRecordsCommand.Build(connection, tables.DataSamples, instanceId, criteria, newUpdatedTime))
                {
                    await command.ExecuteAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The command is built with BlockSizeDataSamplesDeletion and executed repeatedly until an
        /// execution affects zero rows. Affected counts are summed as it goes. Example: executions
        /// reporting 1000, 1000, 500, then 0 return 2500 after four round trips. With no
        /// transaction, batches already executed stay deleted if a later execution throws.
        /// </summary>
        private async Task<int> DeleteDataSamplesAsync(DbConnection connection, SqlDataSampleTableDescriptionBase table, TimeSeriesToDelete timeSeries, CancellationToken cancellationToken)
        {
            using (DbCommand command = SqlDeleteDataSamplesCommandBuilder.Build(provider, table, timeSeries.InstanceId, timeSeries.Criteria, options.Value.BlockSizeDataSamplesDeletion))
            {
                command.Connection = connection;
                command.CommandTimeout = connection.ConnectionTimeout;

                int deletedDataSamplesCount = 0;

                int deletedRecordsCount;
                do
                {
                    deletedRecordsCount = await command.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);

                    deletedDataSamplesCount += deletedRecordsCount;
                }
                while (deletedRecordsCount > 0);

                return deletedDataSamplesCount;
            }
        }
    }
}
