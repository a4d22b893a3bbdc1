namespace FendaVia.Em2s.TimeSeries;

/// <summary>
/// A storage of the data samples and properties of time series of <typeparamref name="TValue"/> values.
/// </summary>
public interface ITimeSeriesRepository<TValue>
{
    /// <summary>Reads the samples nearest the time of <paramref name="query"/>.</summary>
    Task<IReadOnlyList<TimeSeriesDataSamples<TValue>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<TValue>> timeSeries, InstantTimeSeriesQuery query, CancellationToken cancellationToken = default);

    /// <summary>Reads the samples of the interval of <paramref name="query"/>.</summary>
    Task<IReadOnlyList<TimeSeriesDataSamples<TValue>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<TValue>> timeSeries, IntervalTimeSeriesQuery query, CancellationToken cancellationToken = default);

    /// <summary>Saves samples.</summary>
    Task<SavedDataSamplesResult<TValue>> SaveDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<TimeSeriesDataSamples<TValue>> timeSeriesDataSamples, CancellationToken cancellationToken = default);

    /// <summary>Deletes samples.</summary>
    Task<DeletedDataSamplesResult> DeleteDataSamplesAsync(TimeSeriesDataContainer dataContainer, TimeSeriesDataSamplesDeletionCriteria criteria, TimeSeriesDataSamplesDeletionOptions options, CancellationToken cancellationToken = default);

    /// <summary>Deletes status records.</summary>
    Task DeleteDataSamplesStatusRecordsAsync(TimeSeriesDataContainer dataContainer, TimeSeriesDataSamplesStatusRecordsDeletionCriteria criteria, TimeSeriesDataSamplesStatusRecordsDeletionOptions options, CancellationToken cancellationToken = default);

    /// <summary>Reads the properties of a time series.</summary>
    Task<ITimeSeriesProperties> GetPropertiesAsync(TimeSeriesDataContainer dataContainer, ITimeSeries<TValue> timeSeries, CancellationToken cancellationToken = default);

    /// <summary>Saves the properties of a time series.</summary>
    Task SavePropertiesAsync(TimeSeriesDataContainer dataContainer, ITimeSeries<TValue> timeSeries, ITimeSeriesPersistableProperties properties, CancellationToken cancellationToken = default);
}
