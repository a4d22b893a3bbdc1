using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Represents a database repository of time series instances.
    /// </summary>
    internal sealed class SqlTimeSeriesInstanceRepository
    {
        #region Fields

        private readonly DbProviderFactory provider;
        private readonly string connectionString;
        private readonly SqlDataSampleTableDescription dataSamplesTable;
        /// <summary>
        /// One cached load per container id. The cached value is the task, so callers await the
        /// same result.
        /// </summary>
        private readonly ConcurrentDictionary<int, Task<DataContainerTimeSeriesInstances>> dataContainerTimeSeriesInstances;
        private static readonly IReadOnlyList<int> NoTimeSeriesInstanceIds = Array.Empty<int>();
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="SqlTimeSeriesInstanceRepository"/>.
        /// </summary>
        ///
        /// <param name="provider">
        /// The <see cref="DbProviderFactory"/> which allows to create database commands.
        /// </param>
        ///
        /// <param name="dataSamplesTable">
        /// The <see cref="SqlDataSampleTableDescription"/> which allows to read time series data sample values.
        /// </param>
        ///
        /// <param name="connectionString">
        /// The database connection string.
        /// </param>
        public SqlTimeSeriesInstanceRepository(DbProviderFactory provider, SqlDataSampleTableDescription dataSamplesTable, string connectionString)
        {
            ValidationHelper.IsNotNull(provider, nameof(provider));
            ValidationHelper.IsNotNull(dataSamplesTable, nameof(dataSamplesTable));
            ValidationHelper.IsNotNullOrWhiteSpace(connectionString, nameof(connectionString));

            this.provider = provider;
            this.dataSamplesTable = dataSamplesTable;
            this.connectionString = connectionString;

            dataContainerTimeSeriesInstances = new ConcurrentDictionary<int, Task<DataContainerTimeSeriesInstances>>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the <see cref="SqlTimeSeriesInstance"/> having the specified time series unique identity.
        /// </summary>
        ///
        /// <param name="dataContainer">
        /// The <see cref="TimeSeriesDataContainer"/> corresponding to the time series.
        /// </param>
        ///
        /// <param name="timeSeriesId">
        /// Time series unique identity.
        /// </param>
        ///
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> which can be used to report cancellation of this action.
        /// </param>
        /// <returns>
        /// The <see cref="SqlTimeSeriesInstance"/> having the specified time series unique identity.
        /// </returns>
        public async Task<SqlTimeSeriesInstance> GetAsync(TimeSeriesDataContainer dataContainer, Guid timeSeriesId, CancellationToken cancellationToken)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsValidId(timeSeriesId, nameof(timeSeriesId));
            // If the container is already cached, the instance list is not queried again.
            if (dataContainerTimeSeriesInstances.TryGetValue(dataContainer.Id, out Task<DataContainerTimeSeriesInstances>? dataContainerInstancesTask))
            {
                var dataContainerInstances = await dataContainerInstancesTask.ConfigureAwait(false);
                return await dataContainerInstances.GetAsync(timeSeriesId, cancellationToken).ConfigureAwait(false);
            }

            // Concurrent first calls for the same container share the load that GetOrAdd keeps, and
            // a load that throws is removed, so that the next call loads the container again.
            var timeSeriesInstancesTask = dataContainerTimeSeriesInstances.GetOrAdd(dataContainer.Id, _ => CreateTimeSeriesInstancesAsync(dataContainer, cancellationToken));
            DataContainerTimeSeriesInstances timeSeriesInstances;
            try
            {
                timeSeriesInstances = await timeSeriesInstancesTask.ConfigureAwait(false);
            }
            catch
            {
                dataContainerTimeSeriesInstances.TryRemove(new KeyValuePair<int, Task<DataContainerTimeSeriesInstances>>(dataContainer.Id, timeSeriesInstancesTask));
                throw;
            }

            return await timeSeriesInstances.GetAsync(timeSeriesId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes the specified <see cref="SqlTimeSeriesInstance"/>s.
        /// </summary>
        ///
        /// <param name="dataContainer">
        /// The <see cref="TimeSeriesDataContainer"/> corresponding to the time series.
        /// </param>
        ///
        /// <param name="instances">
        /// The <see cref="SqlTimeSeriesInstance"/>s to refresh.
        /// </param>
        ///
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> which can be used to report cancellation of this action.
        /// </param>
        public async Task RefreshAsync(TimeSeriesDataContainer dataContainer, IEnumerable<SqlTimeSeriesInstance> instances, CancellationToken cancellationToken)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(instances, nameof(instances));
            // Only the given ids are queried. An empty list would remove the id filter and load
            // every instance in the container, so an empty sequence refreshes nothing.
            var instanceIds = instances.Select(instance => instance.Id).ToArray();
            if (instanceIds.Length == 0)
            {
                return;
            }

            var timeSeriesInstances = await QueryTimeSeriesInstancesAsync(dataContainer, instanceIds, cancellationToken).ConfigureAwait(false);

            foreach (var instanceInfo in timeSeriesInstances)
            {
                // Single throws if the same instance appears twice in the input. Instances with no
                // row returned keep their old values.
                var instance = instances.Single(instance => instance.Id == instanceInfo.Value.Id);
                instance.FirstDataSampleTime = instanceInfo.Value.FirstDataSampleTime;
                instance.LastComputeTime = instanceInfo.Value.LastComputeTime;
                instance.LockTime = instanceInfo.Value.LockTime;
                instance.LastDataSampleTime = instanceInfo.Value.LastDataSampleTime;
            }
        }

        private async Task<IDictionary<Guid, SqlTimeSeriesInstance>> QueryTimeSeriesInstancesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<int> instanceIds, CancellationToken cancellationToken)
        {
            var timeSeriesInstances = new Dictionary<Guid, SqlTimeSeriesInstance>();

            using (var command = SqlSelectTimeSeriesInstanceQueryBuilder.Build(provider, dataSamplesTable, dataContainer, instanceIds))
            {
                using (var connection = provider.CreateConnection())
                {
                    connection.ConnectionString = connectionString;
                    command.Connection = connection;
                    // The command timeout is set equal to the connection timeout, in seconds.
                    command.CommandTimeout = connection.ConnectionTimeout;
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                    using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var instance = SqlTimeSeriesInstance.FromRecord(reader);
                            // Keyed by time series id; Add throws if two rows share one.
                            timeSeriesInstances.Add(reader.GetGuid(0), instance);
                        }
                    }
                }
            }

            return timeSeriesInstances;
        }

        private async Task<DataContainerTimeSeriesInstances> CreateTimeSeriesInstancesAsync(TimeSeriesDataContainer dataContainer, CancellationToken cancellationToken)
        {
            // The empty id list loads every instance of the container.
            var timeSeriesInstances = await QueryTimeSeriesInstancesAsync(dataContainer, NoTimeSeriesInstanceIds, cancellationToken).ConfigureAwait(false);
            return new DataContainerTimeSeriesInstances(this, dataContainer, timeSeriesInstances);
        }
        #endregion

        #region Nested Types

        private sealed class DataContainerTimeSeriesInstances
        {
            private readonly SqlTimeSeriesInstanceRepository repository;
            private readonly TimeSeriesDataContainer dataContainer;
            private readonly ConcurrentDictionary<Guid, Lazy<Task<SqlTimeSeriesInstance>>> timeSeriesInstances;

            public DataContainerTimeSeriesInstances(SqlTimeSeriesInstanceRepository repository, TimeSeriesDataContainer dataContainer, IDictionary<Guid, SqlTimeSeriesInstance> timeSeriesInstances)
            {
                ValidationHelper.IsNotNull(repository, nameof(repository));
                ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
                ValidationHelper.IsNotNull(timeSeriesInstances, nameof(timeSeriesInstances));

                this.repository = repository;
                this.dataContainer = dataContainer;

                // The preloaded instances are wrapped as already-completed lazy tasks, so they
                // share one lookup path with instances created later.
                this.timeSeriesInstances = new ConcurrentDictionary<Guid, Lazy<Task<SqlTimeSeriesInstance>>>(
                    timeSeriesInstances.Select(instance => new KeyValuePair<Guid, Lazy<Task<SqlTimeSeriesInstance>>>(instance.Key, new Lazy<Task<SqlTimeSeriesInstance>>(() => Task.FromResult(instance.Value)))));
            }

            public async Task<SqlTimeSeriesInstance> GetAsync(Guid timeSeriesId, CancellationToken cancellationToken)
            {
                ValidationHelper.IsValidId(timeSeriesId, nameof(timeSeriesId));

                // Lazy makes sure only one insert runs per id, even when GetOrAdd runs the factory
                // more than once. The cancellation token of the first caller is kept for that
                // insert.
                var instanceTask = timeSeriesInstances.
                    GetOrAdd(timeSeriesId, id => new Lazy<Task<SqlTimeSeriesInstance>>(() => CreateAsync(id, cancellationToken)));

                // A failed or cancelled insert is removed, so that the next caller for this id
                // inserts it again.
                try
                {
                    return await instanceTask.Value.ConfigureAwait(false);
                }
                catch
                {
                    timeSeriesInstances.TryRemove(new KeyValuePair<Guid, Lazy<Task<SqlTimeSeriesInstance>>>(timeSeriesId, instanceTask));
                    throw;
                }
            }

            private async Task<SqlTimeSeriesInstance> CreateAsync(Guid timeSeriesId, CancellationToken cancellationToken)
            {
                using (var command = SqlInsertTimeSeriesInstanceCommandBuilder.Build(repository.provider, dataContainer, timeSeriesId, true))
                using (var connection = repository.provider.CreateConnection())
                {
                    connection.ConnectionString = repository.connectionString;
                    command.Connection = connection;
                    command.CommandTimeout = connection.ConnectionTimeout;
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                    // The command returns the new instance's key as a scalar, which is converted
                    // to int.
                    var instanceId = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
                    return new SqlTimeSeriesInstance(instanceId);
                }
            }
        }
        #endregion
    }
}
