namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.DataSamples;
using FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represents a storage for time series forecast data samples of binary serialized values
/// and forecasts, provided by a SQL database.
/// </summary>
public sealed class BinarySqlTimeSeriesForecastDataRepository<TValue> :
    ITimeSeriesForecastDataRepository<TValue>,
    IDisposable
{
    /// <summary>
    /// Set by the constructor and cleared by Dispose, so null always means disposed. Every public
    /// member calls CheckObjectState before using it.
    /// </summary>
    private SqlTimeSeriesForecastDataRepository<TValue>? sqlRepository;

    /// <summary>
    /// Initializes a new instance of the <see cref="BinarySqlTimeSeriesForecastDataRepository{TValue}"/> class.
    /// </summary>
    /// <param name="application">An instance of the application.</param>
    /// <param name="options">
    /// Accessor to the current options describing behavior of the time series data repository.
    /// </param>
    /// <param name="binarySerializer">A component used to serialize and deserialize binary data sample values.</param>
    /// <exception cref="InvalidOperationException">
    /// Unable to use the current options to connect to the database.
    /// </exception>
    public BinarySqlTimeSeriesForecastDataRepository(
        ISiteApplicationInstance application,
        IOptions<BinaryTimeSeriesForecastDataRepositoryOptions> options,
        IDataSampleValueBinarySerializer<TValue> binarySerializer)
    {
        ValidationHelper.IsNotNull(application, nameof(application));
        ValidationHelper.IsNotNull(options, nameof(options));

        // An empty or whitespace connection string is rejected here, so the error is raised at
        // construction rather than on the first database call.
        if (String.IsNullOrWhiteSpace(options.Value.ConnectionString))
        {
            // The message names this class so the failing registration can be identified.
            throw new InvalidOperationException(
                StringHelper.FormatCurrentCulture(
                    SqlTimeSeriesResources.NoConnectionString,
                    nameof(BinarySqlTimeSeriesForecastDataRepository<TValue>)));
        }

        // The binary table set stores values as varbinary(max). The converter serializes values
        // with the given serializer and also receives the options.
        this.sqlRepository = new SqlTimeSeriesForecastDataRepository<TValue>(
            application,
            options,
            SqlForecastDataSampleTableSetDescription.Binary,
            new BinaryForecastDataSampleValueConverter<TValue>(binarySerializer, options));
    }

    /// <summary>
    /// Deletes all time series data samples status records based on
    /// the specified time series data container, deletion criteria and options.
    /// </summary>
    /// <param name="dataContainer">
    /// Time series data container with time series to be used in the deletion.
    /// </param>
    /// <param name="criteria">Deletion criteria.</param>
    /// <param name="options">Deletion options providing additional information.</param>
    /// <param name="cancellationToken">Token to cancel the deletion.</param>
    /// <returns><see cref="Task"/> representing the result.</returns>
    public Task DeleteForecastDataSamplesStatusRecordsAsync(
        TimeSeriesDataContainer dataContainer,
        TimeSeriesForecastDataSamplesStatusRecordsDeletionCriteria criteria,
        TimeSeriesDataSamplesStatusRecordsDeletionOptions options,
        CancellationToken cancellationToken = default)
    {
        // Throws ObjectDisposedException after Dispose. The null-forgiving call below relies on
        // this check.
        this.CheckObjectState();

        return this.sqlRepository!.DeleteForecastDataSamplesStatusRecordsAsync(
            dataContainer,
            criteria,
            options,
            cancellationToken);
    }

    /// <summary>
    /// Frees resources used by the repository.
    /// </summary>
    public void Dispose()
    {
        // Dispose can be called more than once. Only the first call disposes the inner repository.
        if (this.sqlRepository is not null)
        {
            this.sqlRepository.Dispose();
            // Clearing the field makes later calls fail in CheckObjectState instead of using a
            // disposed repository.
            this.sqlRepository = null;
        }
    }

    /// <summary>
    /// Queries the repository for forecast data samples, based on the specified
    /// time series data container, time series enumerable and query.
    /// </summary>
    /// <param name="dataContainer">
    /// Time series data container with time series to be used in the query.
    /// </param>
    /// <param name="timeSeries">A collection of time series instances to be queried.</param>
    /// <param name="query">Forecast data query.</param>
    /// <param name="cancellationToken">Token to cancel the query.</param>
    /// <returns><see cref="TimeSeriesForecastDataSamples{TValue}"/> result of the query.</returns>
    public Task<IReadOnlyList<TimeSeriesForecastDataSamples<TValue>>> GetDataSamplesAsync(
        TimeSeriesDataContainer dataContainer,
        IReadOnlyList<ITimeSeries<TValue>> timeSeries,
        TimeSeriesForecastDataIntervalQuery query,
        CancellationToken cancellationToken = default)
    {
        // Throws ObjectDisposedException after Dispose.
        this.CheckObjectState();

        return this.sqlRepository!.GetDataSamplesAsync(
            dataContainer,
            timeSeries,
            query,
            cancellationToken);
    }

    /// <summary>
    /// Queries the repository for forecasts, based on the specified
    /// time series data container, optional time series enumerable and query.
    /// Note that the query only persists instance id and time in the result,
    /// and other container details are set to <see langword="default"/>.
    /// </summary>
    /// <param name="dataContainer">
    /// Time series data container with time series to be used in the query.
    /// </param>
    /// <param name="timeSeries">
    /// An optional collection of time series instances to be queried.
    /// </param>
    /// <param name="query">Forecast query.</param>
    /// <param name="cancellationToken">Token to cancel the query.</param>
    /// <returns><see cref="TimeSeriesForecasts"/> result of the query.</returns>
    public Task<IReadOnlyList<TimeSeriesForecasts>> GetForecastsAsync(
        TimeSeriesDataContainer dataContainer,
        IReadOnlyList<ITimeSeries>? timeSeries,
        ForecastIntervalQuery query,
        CancellationToken cancellationToken = default)
    {
        // Throws ObjectDisposedException after Dispose.
        this.CheckObjectState();

        // A null timeSeries is passed through unchanged; the inner repository receives it as
        // given.
        return this.sqlRepository!.GetForecastsAsync(
            dataContainer,
            timeSeries!,
            query,
            cancellationToken);
    }

    /// <summary>
    /// Saves the specified time series forecast data samples to the repository.
    /// </summary>
    /// <param name="dataContainer">
    /// Time series data container with time series the data samples will be stored for.
    /// </param>
    /// <param name="timeSeriesForecastDataSamples">Time series forecast data samples to store.</param>
    /// <param name="cancellationToken">Token to cancel the save operation.</param>
    /// <returns><see cref="SavedForecastDataSamplesResult{TValue}"/> result of saving data.</returns>
    public Task<SavedForecastDataSamplesResult<TValue>> SaveDataSamplesAsync(
        TimeSeriesDataContainer dataContainer,
        IReadOnlyList<TimeSeriesForecastDataSamples<TValue>> timeSeriesForecastDataSamples,
        CancellationToken cancellationToken = default)
    {
        // Throws ObjectDisposedException after Dispose.
        this.CheckObjectState();

        return this.sqlRepository!.SaveDataSamplesAsync(
            dataContainer,
            timeSeriesForecastDataSamples,
            cancellationToken);
    }

    /// <summary>
    /// Guards every public operation. The repository is unusable once disposed.
    /// </summary>
    private void CheckObjectState()
    {
        if (this.sqlRepository is null)
        {
            // Uses the generic type's simple name as the object name, without the type argument.
            throw new ObjectDisposedException(nameof(BinarySqlTimeSeriesForecastDataRepository<TValue>));
        }
    }
}
