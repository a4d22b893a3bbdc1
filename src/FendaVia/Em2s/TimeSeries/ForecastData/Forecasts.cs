namespace FendaVia.Em2s.TimeSeries.ForecastData;

using Microsoft.Extensions.Options;
using FendaVia.Em2s.TimeSeries.DataSamples;

/// <summary>
/// A forecast of a time series, known by the time it was made for.
/// </summary>
public sealed class Forecast
{
    /// <summary>Initializes a new instance of the <see cref="Forecast"/> class.</summary>
    public Forecast(DateTime time)
    {
        this.Time = time;
    }

    /// <summary>Gets the forecast time.</summary>
    public DateTime Time { get; }
}

/// <summary>
/// A forecast with its data samples.
/// </summary>
public sealed class ForecastDataSamples<TValue>
{
    /// <summary>Initializes a new instance of the <see cref="ForecastDataSamples{TValue}"/> class.</summary>
    public ForecastDataSamples(Forecast forecast, IReadOnlyList<DataSample<TValue>> dataSamples)
    {
        ValidationHelper.IsNotNull(forecast, nameof(forecast));
        ValidationHelper.IsNotNull(dataSamples, nameof(dataSamples));

        this.Forecast = forecast;
        this.DataSamples = dataSamples;
    }

    /// <summary>Gets the forecast.</summary>
    public Forecast Forecast { get; }

    /// <summary>Gets the data samples.</summary>
    public IReadOnlyList<DataSample<TValue>> DataSamples { get; }
}

/// <summary>
/// The forecast data samples of a time series; the forecast is null when none was found.
/// </summary>
public sealed class TimeSeriesForecastDataSamples<TValue>
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesForecastDataSamples{TValue}"/> class.</summary>
    public TimeSeriesForecastDataSamples(ITimeSeries<TValue> timeSeries, ForecastDataSamples<TValue>? forecast)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));

        this.TimeSeries = timeSeries;
        this.Forecast = forecast;
    }

    /// <summary>Gets the time series.</summary>
    public ITimeSeries<TValue> TimeSeries { get; }

    /// <summary>Gets the forecast and its samples, or null.</summary>
    public ForecastDataSamples<TValue>? Forecast { get; }
}

/// <summary>
/// The forecasts of a time series.
/// </summary>
public sealed class TimeSeriesForecasts
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesForecasts"/> class.</summary>
    public TimeSeriesForecasts(ITimeSeries timeSeries, IReadOnlyList<Forecast> forecasts)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        ValidationHelper.IsNotNull(forecasts, nameof(forecasts));

        this.TimeSeries = timeSeries;
        this.Forecasts = forecasts;
    }

    /// <summary>Gets the time series.</summary>
    public ITimeSeries TimeSeries { get; }

    /// <summary>Gets the forecasts, oldest first.</summary>
    public IReadOnlyList<Forecast> Forecasts { get; }
}

/// <summary>
/// A query of the samples of the forecast made at <see cref="Time"/>.
/// </summary>
public sealed class TimeSeriesForecastDataIntervalQuery
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesForecastDataIntervalQuery"/> class.</summary>
    public TimeSeriesForecastDataIntervalQuery(DateTime time, IntervalTimeSeriesQuery dataSamplesQuery)
    {
        ValidationHelper.IsNotNull(dataSamplesQuery, nameof(dataSamplesQuery));

        this.Time = time;
        this.DataSamplesQuery = dataSamplesQuery;
    }

    /// <summary>Gets the forecast time.</summary>
    public DateTime Time { get; }

    /// <summary>Gets the query of the samples.</summary>
    public IntervalTimeSeriesQuery DataSamplesQuery { get; }
}

/// <summary>
/// A query of the forecasts in force over an interval: the latest at or before the start and
/// every one after it up to the end.
/// </summary>
public sealed class ForecastIntervalQuery
{
    /// <summary>Initializes a new instance of the <see cref="ForecastIntervalQuery"/> class.</summary>
    public ForecastIntervalQuery(DateTime startTime, DateTime endTime)
    {
        this.StartTime = startTime;
        this.EndTime = endTime;
    }

    /// <summary>Gets the start.</summary>
    public DateTime StartTime { get; }

    /// <summary>Gets the end.</summary>
    public DateTime EndTime { get; }
}

/// <summary>
/// The saved samples of a forecast of a time series.
/// </summary>
public sealed class SavedTimeSeriesForecastDataSamples<TValue>
{
    /// <summary>Initializes a new instance of the <see cref="SavedTimeSeriesForecastDataSamples{TValue}"/> class.</summary>
    public SavedTimeSeriesForecastDataSamples(ITimeSeries<TValue> timeSeries, Forecast forecast, IReadOnlyList<SavedDataSample<TValue>> dataSamples)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        ValidationHelper.IsNotNull(forecast, nameof(forecast));
        ValidationHelper.IsNotNull(dataSamples, nameof(dataSamples));

        this.TimeSeries = timeSeries;
        this.Forecast = forecast;
        this.DataSamples = dataSamples;
    }

    /// <summary>Gets the time series.</summary>
    public ITimeSeries<TValue> TimeSeries { get; }

    /// <summary>Gets the forecast.</summary>
    public Forecast Forecast { get; }

    /// <summary>Gets the saved samples.</summary>
    public IReadOnlyList<SavedDataSample<TValue>> DataSamples { get; }
}

/// <summary>
/// The result of a forecast save, per time series.
/// </summary>
public sealed class SavedForecastDataSamplesResult<TValue>
{
    /// <summary>Initializes a new instance of the <see cref="SavedForecastDataSamplesResult{TValue}"/> class.</summary>
    public SavedForecastDataSamplesResult(IReadOnlyList<SavedTimeSeriesForecastDataSamples<TValue>> timeSeries)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        this.TimeSeries = timeSeries;
    }

    /// <summary>Gets the saved samples of each time series.</summary>
    public IReadOnlyList<SavedTimeSeriesForecastDataSamples<TValue>> TimeSeries { get; }
}

/// <summary>
/// The status records to delete from the samples of one forecast.
/// </summary>
public sealed class TimeSeriesForecastDataSamplesStatusRecordsDeletionCriteria : TimeSeriesDataSamplesStatusRecordsDeletionCriteria
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesForecastDataSamplesStatusRecordsDeletionCriteria"/> class.</summary>
    public TimeSeriesForecastDataSamplesStatusRecordsDeletionCriteria(Forecast forecast, DateTime newUpdatedTime, IReadOnlyList<TimeSeriesDataSamplesStatusRecordsDeletion> timeSeries)
        : base(newUpdatedTime, timeSeries)
    {
        ValidationHelper.IsNotNull(forecast, nameof(forecast));
        this.Forecast = forecast;
    }

    /// <summary>Gets the forecast.</summary>
    public Forecast Forecast { get; }
}

/// <summary>
/// A storage of the forecasts of time series of <typeparamref name="TValue"/> values and of their samples.
/// </summary>
public interface ITimeSeriesForecastDataRepository<TValue>
{
    /// <summary>Deletes status records of the samples of a forecast.</summary>
    Task DeleteForecastDataSamplesStatusRecordsAsync(TimeSeriesDataContainer dataContainer, TimeSeriesForecastDataSamplesStatusRecordsDeletionCriteria criteria, TimeSeriesDataSamplesStatusRecordsDeletionOptions options, CancellationToken cancellationToken = default);

    /// <summary>Reads the samples of a forecast.</summary>
    Task<IReadOnlyList<TimeSeriesForecastDataSamples<TValue>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<TValue>> timeSeries, TimeSeriesForecastDataIntervalQuery query, CancellationToken cancellationToken = default);

    /// <summary>Reads the forecasts of an interval.</summary>
    Task<IReadOnlyList<TimeSeriesForecasts>> GetForecastsAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries> timeSeries, ForecastIntervalQuery query, CancellationToken cancellationToken = default);

    /// <summary>Saves forecast samples.</summary>
    Task<SavedForecastDataSamplesResult<TValue>> SaveDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<TimeSeriesForecastDataSamples<TValue>> timeSeriesForecastDataSamples, CancellationToken cancellationToken = default);
}

/// <summary>
/// The options of a forecast data repository.
/// </summary>
public class TimeSeriesForecastDataRepositoryOptions : TimeSeriesRepositoryOptions
{
}

/// <summary>
/// Stores forecast values as the bytes that a <see cref="IDataSampleValueBinarySerializer{TValue}"/> gives.
/// </summary>
public sealed class BinaryForecastDataSampleValueConverter<TValue> : BinaryDataSampleValueConverter<TValue>
{
    /// <summary>Initializes a new instance of the <see cref="BinaryForecastDataSampleValueConverter{TValue}"/> class.</summary>
    public BinaryForecastDataSampleValueConverter(IDataSampleValueBinarySerializer<TValue> serializer, IOptions<TimeSeriesForecastDataRepositoryOptions> options)
        : base(serializer, options)
    {
    }
}
