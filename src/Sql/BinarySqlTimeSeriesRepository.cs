using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Options;

using FendaVia.Em2s.TimeSeries.DataSamples;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represents a generic time series repository.
/// </summary>
/// <remarks>This implementation uses an SQL database as its underlying persistence system. Values are serialized as Binary data using the specified converter during persistence.</remarks>
/// <typeparam name="TValue">Value type of the time series.</typeparam> 
public class BinarySqlTimeSeriesRepository<TValue>
	: ITimeSeriesRepository<TValue>, IDisposable
{
	/// <summary>
	/// Serves only queries that carry a snapshot time; it is never disposed here, so its lifetime
	/// is not tied to this object.
	/// </summary>
	private readonly HistoryTimeSeriesSqlRepository<TValue> historySqlRepository;
	/// <summary>
	/// Not readonly because Dispose sets it to null, and CheckObjectState treats null as the
	/// disposed state.
	/// </summary>
	private SqlTimeSeriesRepository<TValue> sqlRepository;

	/// <summary>
	/// Create a time series repository using an SQL database as its underlying persistence system.
	/// Values are serialized as Binary data using the specified converter during persistence.
	/// </summary>
	/// <param name="application">Application related to the repository.</param>
	/// <param name="options">Options</param> 
	/// <param name="binarySerializer"><see cref="IDataSampleValueBinarySerializer{TValue}"/> that will be used to serialize values to binary data.</param>
	public BinarySqlTimeSeriesRepository(
		ISiteApplicationInstance application,
		IOptions<BinaryTimeSeriesRepositoryOptions> options,
		IDataSampleValueBinarySerializer<TValue> binarySerializer)
	{
		ValidationHelper.IsNotNull(application, nameof(application));
		ValidationHelper.IsNotNull(options, nameof(options));
		ValidationHelper.IsNotNull(binarySerializer, nameof(binarySerializer));

		// Fails at construction rather than at the first query, so a missing connection string
		// surfaces when the repository is resolved.
		if (String.IsNullOrWhiteSpace(options.Value.ConnectionString))
		{
			throw new InvalidOperationException(
				StringHelper.FormatCurrentCulture(
					SqlTimeSeriesResources.NoConnectionString,
					nameof(BinarySqlTimeSeriesRepository<TValue>)));
		}

		// Each inner repository gets its own converter instance built from the same serializer and
		// options, so both read and write the same binary format.
		this.sqlRepository = new SqlTimeSeriesRepository<TValue>(
			application,
			options,
			SqlDataSampleTableSetDescription.Binary,
			new BinaryDataSampleValueConverter<TValue>(binarySerializer, options));

		this.historySqlRepository = new HistoryTimeSeriesSqlRepository<TValue>(
			options,
			HistoryDataSampleSqlTableDescription.Binary,
			new BinaryDataSampleValueConverter<TValue>(binarySerializer, options));
	}

	/// <summary>
	/// Releases unmanaged resources before the object is reclaimed by garbage collection.
	/// </summary>
	~BinarySqlTimeSeriesRepository()
	{
		// Passes false, so the finalizer never touches sqlRepository, which may already have been
		// finalized itself.
		Dispose(false);
	}

	/// <inheritdoc/>
	public Task<DeletedDataSamplesResult> DeleteDataSamplesAsync(
		TimeSeriesDataContainer dataContainer,
		TimeSeriesDataSamplesDeletionCriteria criteria,
		TimeSeriesDataSamplesDeletionOptions options,
		CancellationToken cancellationToken = default)

	{
		ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
		ValidationHelper.IsNotNull(criteria, nameof(criteria));
		ValidationHelper.IsNotNull(options, nameof(options));

		CheckObjectState();

		// Only the current table is affected; the history repository is not asked to delete
		// anything.
		return sqlRepository.DeleteDataSamplesAsync(dataContainer, criteria, options, cancellationToken);
	}

	/// <inheritdoc/>
	public Task DeleteDataSamplesStatusRecordsAsync(
		TimeSeriesDataContainer dataContainer,
		TimeSeriesDataSamplesStatusRecordsDeletionCriteria criteria,
		TimeSeriesDataSamplesStatusRecordsDeletionOptions options,
		CancellationToken cancellationToken = default)
	{
		// Unlike the other methods, the arguments are not checked here and are passed through to
		// the inner repository unchanged.
		CheckObjectState();

		return sqlRepository.DeleteDataSamplesStatusRecordsAsync(dataContainer, criteria, options, cancellationToken);
	}

	/// <inheritdoc/>
	public void Dispose()
	{
		Dispose(true);

		// After an explicit dispose the finalizer has nothing left to do, so it is skipped.
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Find data samples conforming to the query.
	/// Allows to search across several time series.
	/// </summary>
	/// <param name="dataContainer">Data container for the time series of which we want to read data samples.</param>
	/// <param name="timeSeries">List of <see cref="ITimeSeries{TValue}"/> which we want to read data samples.</param>
	/// <param name="query">Time series query.</param>
	/// <param name="cancellationToken"><see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
	/// <returns>A <see cref="Task{TResult}"/> representing the result of the asynchronous operation.</returns>
	public Task<IReadOnlyList<TimeSeriesDataSamples<TValue>>> GetDataSamplesAsync(
		TimeSeriesDataContainer dataContainer,
		IReadOnlyList<ITimeSeries<TValue>> timeSeries,
		InstantTimeSeriesQuery query,
		CancellationToken cancellationToken = default)
	{
		ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
		ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
		ValidationHelper.IsNotNull(query, nameof(query));

		CheckObjectState();

		// Any snapshot time, past or present, routes the read to the history tables; only a null
		// snapshot reads current data.
		if (query.SnapshotTime != null)
		{
			return historySqlRepository.GetDataSamplesAsync(dataContainer, timeSeries, query, cancellationToken);
		}

		return sqlRepository.GetDataSamplesAsync(dataContainer, timeSeries, query, cancellationToken);

	}

	/// <summary>
	/// Find data samples conforming to the query.
	/// Allows to search across several time series.
	/// </summary>
	/// <param name="dataContainer">Data container for the time series of which we want to read data samples.</param>
	/// <param name="timeSeries">List of <see cref="ITimeSeries{TValue}"/> which we want to read data samples.</param>
	/// <param name="query">Time series query.</param>
	/// <param name="cancellationToken"><see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
	/// <returns>A <see cref="Task{TResult}"/> representing the result of the asynchronous operation.</returns>
	public Task<IReadOnlyList<TimeSeriesDataSamples<TValue>>> GetDataSamplesAsync(
		TimeSeriesDataContainer dataContainer,
		IReadOnlyList<ITimeSeries<TValue>> timeSeries,
		IntervalTimeSeriesQuery query,
		CancellationToken cancellationToken = default)
	{
		ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
		ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
		ValidationHelper.IsNotNull(query, nameof(query));

		CheckObjectState();

		// Same routing as the instant query: a non-null snapshot time reads from the history
		// tables.
		if (query.SnapshotTime != null)
		{
			return historySqlRepository.GetDataSamplesAsync(dataContainer, timeSeries, query, cancellationToken);
		}

		return sqlRepository.GetDataSamplesAsync(dataContainer, timeSeries, query, cancellationToken);

	}

	/// <inheritdoc/>
	public Task<ITimeSeriesProperties> GetPropertiesAsync(TimeSeriesDataContainer dataContainer, ITimeSeries<TValue> timeSeries, CancellationToken cancellationToken = default)
	{
		ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
		ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));

		CheckObjectState();

		return sqlRepository.GetPropertiesAsync(dataContainer, timeSeries, cancellationToken);
	}

	/// <inheritdoc/>
	public Task<SavedDataSamplesResult<TValue>> SaveDataSamplesAsync(
		TimeSeriesDataContainer dataContainer,
		IReadOnlyList<TimeSeriesDataSamples<TValue>> timeSeriesDataSamples,
		CancellationToken cancellationToken = default)
	{
		ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
		ValidationHelper.IsNotNull(timeSeriesDataSamples, nameof(timeSeriesDataSamples)); 

		CheckObjectState();

		// Writes go only to the current tables; nothing here records history.
		return sqlRepository.SaveDataSamplesAsync(dataContainer, timeSeriesDataSamples, cancellationToken);
	}

	/// <inheritdoc/>
	public Task SavePropertiesAsync(
		TimeSeriesDataContainer dataContainer,
		ITimeSeries<TValue> timeSeries,
		ITimeSeriesPersistableProperties properties,
		CancellationToken cancellationToken = default)
	{
		ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
		ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
		ValidationHelper.IsNotNull(properties, nameof(properties));

		CheckObjectState();

		return sqlRepository.SavePropertiesAsync(dataContainer, timeSeries, properties, cancellationToken);
	}

	/// <summary>
	/// Disposes of all resources used by this object.
	/// </summary>
	/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
	protected virtual void Dispose(bool disposing)
	{
		// Repeated calls are harmless because the field is null after the first dispose.
		if (disposing && sqlRepository != null)
		{
			this.sqlRepository.Dispose();
			this.sqlRepository = null;
		}
	}

	private void CheckObjectState()
	{
		// A null inner repository is the only disposed signal, so every public method must call
		// this before delegating.
		if (this.sqlRepository == null)
		{
			throw new ObjectDisposedException(nameof(BinarySqlTimeSeriesRepository<TValue>));
		}
	}
}
