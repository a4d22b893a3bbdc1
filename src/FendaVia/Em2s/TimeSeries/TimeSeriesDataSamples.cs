namespace FendaVia.Em2s.TimeSeries;

using FendaVia.Em2s.TimeSeries.DataSamples;

/// <summary>
/// The data samples of a time series.
/// </summary>
public sealed class TimeSeriesDataSamples<TValue>
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesDataSamples{TValue}"/> class.</summary>
    public TimeSeriesDataSamples(ITimeSeries<TValue> timeSeries, IReadOnlyList<DataSample<TValue>> dataSamples)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        ValidationHelper.IsNotNull(dataSamples, nameof(dataSamples));

        this.TimeSeries = timeSeries;
        this.DataSamples = dataSamples;
    }

    /// <summary>Gets the time series.</summary>
    public ITimeSeries<TValue> TimeSeries { get; }

    /// <summary>Gets the data samples.</summary>
    public IReadOnlyList<DataSample<TValue>> DataSamples { get; }
}

/// <summary>
/// A data sample asked to be saved, paired with the sample as the storage holds it after the save.
/// </summary>
public sealed class SavedDataSample<TValue>
{
    /// <summary>Initializes a new instance of the <see cref="SavedDataSample{TValue}"/> class.</summary>
    public SavedDataSample(DataSample<TValue> dataSample, DataSample<TValue> savedDataSample)
    {
        ValidationHelper.IsNotNull(dataSample, nameof(dataSample));
        ValidationHelper.IsNotNull(savedDataSample, nameof(savedDataSample));

        this.DataSample = dataSample;
        this.SavedSample = savedDataSample;
    }

    /// <summary>Gets the sample asked to be saved.</summary>
    public DataSample<TValue> DataSample { get; }

    /// <summary>Gets the sample as saved.</summary>
    public DataSample<TValue> SavedSample { get; }
}

/// <summary>
/// The saved data samples of a time series.
/// </summary>
public sealed class SavedTimeSeriesDataSamples<TValue>
{
    /// <summary>Initializes a new instance of the <see cref="SavedTimeSeriesDataSamples{TValue}"/> class.</summary>
    public SavedTimeSeriesDataSamples(ITimeSeries<TValue> timeSeries, IReadOnlyList<SavedDataSample<TValue>> dataSamples)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        ValidationHelper.IsNotNull(dataSamples, nameof(dataSamples));

        this.TimeSeries = timeSeries;
        this.DataSamples = dataSamples;
    }

    /// <summary>Gets the time series.</summary>
    public ITimeSeries<TValue> TimeSeries { get; }

    /// <summary>Gets the saved samples.</summary>
    public IReadOnlyList<SavedDataSample<TValue>> DataSamples { get; }
}

/// <summary>
/// The result of a save: the saved samples of each time series, in the order asked.
/// </summary>
public sealed class SavedDataSamplesResult<TValue>
{
    /// <summary>Initializes a new instance of the <see cref="SavedDataSamplesResult{TValue}"/> class.</summary>
    public SavedDataSamplesResult(IReadOnlyList<SavedTimeSeriesDataSamples<TValue>> timeSeries)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        this.TimeSeries = timeSeries;
    }

    /// <summary>Gets the saved samples of each time series.</summary>
    public IReadOnlyList<SavedTimeSeriesDataSamples<TValue>> TimeSeries { get; }
}
