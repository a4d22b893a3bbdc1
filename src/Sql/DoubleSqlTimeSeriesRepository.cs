/*
 * Stores and reads double-valued time-series samples by forwarding each call to one of two inner
 * repositories built in the constructor from the same options and value converter. Writes,
 * deletions and property access go to the SQL repository. Sample reads go to the history
 * repository when the query carries a snapshot time, and to the SQL repository when it does not.
 * Each public method first checks its arguments, then calls CheckObjectState, then forwards. The
 * instance counts as disposed once the SQL repository field is set to null, so any call after
 * Dispose throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using FendaVia.Em2s.Data.Sql;
using FendaVia.Em2s.Diagnostics;
using FendaVia.Em2s.TimeSeries.DataSamples;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Persists and retrieves time-series data samples that hold double values to and 
    /// from a SQL database.
    /// </summary>
    public sealed class DoubleSqlTimeSeriesRepository : ITimeSeriesRepository<double>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleSqlTimeSeriesRepository"/> class.       
        /// </summary>       
        /// <param name="application">
        /// An <see cref="ISiteApplicationInstance"/> that represents information about 
        /// the current context.
        /// </param>
        /// <param name="options">
        /// The <see cref="IOptions{TOptions}"/> holding the <see cref="DoubleSqlTimeSeriesRepositoryOptions"/>
        /// for this instance.
        /// </param>
        /// <exception cref="ArgumentNullException"><paramref name="application"/> is <see langword="null"/></exception>
        /// <exception cref="ArgumentNullException"><paramref name="options"/> is <see langword="null"/></exception>
        /// <exception cref="InvalidOperationException">The connection string cannot be <see langword="null"/>, empty or white space.</exception>
        public DoubleSqlTimeSeriesRepository(ISiteApplicationInstance application, 
            IOptions<DoubleSqlTimeSeriesRepositoryOptions> options)
        {
            // Both checks run before options.Value is read, so a null options object raises
            // ArgumentNullException rather than a NullReferenceException.
            ValidationHelper.IsNotNull(application, nameof(application));            
            ValidationHelper.IsNotNull(options, nameof(options));

            // Checked before either inner repository is built, so a null, empty or white-space
            // connection string fails at construction with an InvalidOperationException whose
            // message is formatted with this type's name.
            if (string.IsNullOrWhiteSpace(options.Value.ConnectionString))
            {
                throw new InvalidOperationException(
                    StringHelper.FormatCurrentCulture(SqlTimeSeriesResources.NoConnectionString, GetType().Name));
            }

            // Both inner repositories share DoubleDataSampleValueConverter.Instance, so values
            // from the current and history tables convert to double the same way.
            sqlRepository = new SqlTimeSeriesRepository<double>(
                application,
                options,
                SqlDataSampleTableSetDescription.Double,
                DoubleDataSampleValueConverter.Instance);

            // Unlike the SQL repository, the history repository is built without the application
            // instance.
            historySqlRepository = new HistoryTimeSeriesSqlRepository<double>(
                options,
                HistoryDataSampleSqlTableDescription.Double,
                DoubleDataSampleValueConverter.Instance);
        }

        /// <inheritdoc />
        public Task<DeletedDataSamplesResult> DeleteDataSamplesAsync(TimeSeriesDataContainer dataContainer,
            TimeSeriesDataSamplesDeletionCriteria criteria,
            TimeSeriesDataSamplesDeletionOptions options,
            CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(criteria, nameof(criteria));
            ValidationHelper.IsNotNull(options, nameof(options));

            // Runs after argument validation, so a null argument is reported as such even on a
            // disposed instance.
            CheckObjectState();

            return sqlRepository.DeleteDataSamplesAsync(dataContainer,
                criteria,
                options,
                cancellationToken);
        }

        /// <inheritdoc />
        public Task DeleteDataSamplesStatusRecordsAsync(TimeSeriesDataContainer dataContainer,
            TimeSeriesDataSamplesStatusRecordsDeletionCriteria criteria,
            TimeSeriesDataSamplesStatusRecordsDeletionOptions options,
            CancellationToken cancellationToken = default)
        {
            // Unlike the other methods, the arguments are forwarded without null checks here, so
            // only the disposal check runs before the inner call.
            CheckObjectState();

            return sqlRepository.DeleteDataSamplesStatusRecordsAsync(dataContainer,
                criteria,
                options,
                cancellationToken);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Only this field is released and cleared. Clearing it is what CheckObjectState tests,
            // and it makes a second Dispose call do nothing.
            if (sqlRepository is not null)
            {
                sqlRepository.Dispose();
                sqlRepository = null;
            }
        }

        /// <inheritdoc />
        public Task<IReadOnlyList<TimeSeriesDataSamples<double>>> GetDataSamplesAsync(
            TimeSeriesDataContainer dataContainer,
            IReadOnlyList<ITimeSeries<double>> timeSeries,
            InstantTimeSeriesQuery query,
            CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
            ValidationHelper.IsNotNull(query, nameof(query));

            CheckObjectState();
            
            // A query with SnapshotTime set is answered from the history table. For example, a
            // query with SnapshotTime left null is served by the SQL repository.
            if (query.SnapshotTime.HasValue)
            {
                return historySqlRepository.GetDataSamplesAsync(dataContainer, timeSeries, query, cancellationToken);
            }

            return sqlRepository.GetDataSamplesAsync(dataContainer, timeSeries, query, cancellationToken);
        }

        /// <inheritdoc />
        public Task<IReadOnlyList<TimeSeriesDataSamples<double>>> GetDataSamplesAsync(
            TimeSeriesDataContainer dataContainer,
            IReadOnlyList<ITimeSeries<double>> timeSeries,
            IntervalTimeSeriesQuery query,
            CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
            ValidationHelper.IsNotNull(query, nameof(query));
            CheckObjectState();

            // Same routing as the instant-time overload: a snapshot time selects the history
            // repository, and no snapshot time selects the SQL repository.
            if (query.SnapshotTime.HasValue)
            {
                return historySqlRepository.GetDataSamplesAsync(dataContainer, timeSeries, query, cancellationToken);
            }

            return sqlRepository.GetDataSamplesAsync(dataContainer, timeSeries, query, cancellationToken);
        }

        /// <inheritdoc />
        public Task<ITimeSeriesProperties> GetPropertiesAsync(TimeSeriesDataContainer dataContainer,
            ITimeSeries<double> timeSeries,
            CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));

            CheckObjectState();

            // Properties are always read from the SQL repository, even when callers query samples
            // by snapshot.
            return sqlRepository.GetPropertiesAsync(dataContainer, timeSeries, cancellationToken);
        }

        /// <inheritdoc />
        public Task<SavedDataSamplesResult<double>> SaveDataSamplesAsync(TimeSeriesDataContainer dataContainer,
            IReadOnlyList<TimeSeriesDataSamples<double>> timeSeriesDataSamples,
            CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeriesDataSamples, nameof(timeSeriesDataSamples));

            CheckObjectState();

            // Saves go only to the SQL repository; no call in this type writes to the history
            // repository.
            return sqlRepository.SaveDataSamplesAsync(dataContainer, timeSeriesDataSamples, cancellationToken);
        }

        /// <inheritdoc />
        public Task SavePropertiesAsync(TimeSeriesDataContainer dataContainer,
            ITimeSeries<double> timeSeries,
            ITimeSeriesPersistableProperties properties,
            CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
            ValidationHelper.IsNotNull(properties, nameof(properties));

            CheckObjectState();

            // As with GetPropertiesAsync, properties are handled by the SQL repository alone.
            return sqlRepository.SavePropertiesAsync(dataContainer, timeSeries, properties, cancellationToken);
        }

        /// <summary>
        /// Throws ObjectDisposedException named after this type once Dispose has cleared the SQL
        /// repository field. The history field is never cleared, so it plays no part in this check.
        /// </summary>
        private void CheckObjectState()
        {
            if (sqlRepository is null)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// Readonly and never disposed or cleared here. It is consulted only for sample reads that
        /// carry a snapshot time.
        /// </summary>
        private readonly HistoryTimeSeriesSqlRepository<double> historySqlRepository;

        /// <summary>
        /// Not readonly because Dispose sets it to null. Its null state is the sole disposal marker
        /// for the whole instance.
        /// </summary>
        private SqlTimeSeriesRepository<double> sqlRepository;
    }
}
