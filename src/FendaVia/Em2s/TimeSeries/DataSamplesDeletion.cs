namespace FendaVia.Em2s.TimeSeries;

/// <summary>
/// An interval of time; a null bound leaves that side open, and both bounds are included.
/// </summary>
public sealed class IntervalTime
{
    /// <summary>Initializes a new instance of the <see cref="IntervalTime"/> class.</summary>
    public IntervalTime(DateTime? start, DateTime? end)
    {
        this.Start = start;
        this.End = end;
    }

    /// <summary>Gets the start, null when open.</summary>
    public DateTime? Start { get; }

    /// <summary>Gets the end, null when open.</summary>
    public DateTime? End { get; }

    /// <summary>Tells whether <paramref name="time"/> lies in the interval.</summary>
    public bool Contains(DateTime time) => (this.Start is null || this.Start <= time) && (this.End is null || time <= this.End);
}

/// <summary>
/// Which samples of a time series to delete.
/// </summary>
public sealed class DataSamplesDeletionCriteria
{
    /// <summary>Initializes a new instance of the <see cref="DataSamplesDeletionCriteria"/> class.</summary>
    public DataSamplesDeletionCriteria(IntervalTime intervalTime)
    {
        ValidationHelper.IsNotNull(intervalTime, nameof(intervalTime));
        this.IntervalTime = intervalTime;
    }

    /// <summary>Gets the interval of the samples to delete.</summary>
    public IntervalTime IntervalTime { get; }
}

/// <summary>
/// A time series with the criteria of the samples to delete from it.
/// </summary>
public sealed class TimeSeriesDataSamplesDeletion
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesDataSamplesDeletion"/> class.</summary>
    public TimeSeriesDataSamplesDeletion(ITimeSeries timeSeries, DataSamplesDeletionCriteria criteria)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        ValidationHelper.IsNotNull(criteria, nameof(criteria));

        this.TimeSeries = timeSeries;
        this.Criteria = criteria;
    }

    /// <summary>Gets the time series.</summary>
    public ITimeSeries TimeSeries { get; }

    /// <summary>Gets the criteria.</summary>
    public DataSamplesDeletionCriteria Criteria { get; }
}

/// <summary>
/// The samples to delete, per time series.
/// </summary>
public sealed class TimeSeriesDataSamplesDeletionCriteria
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesDataSamplesDeletionCriteria"/> class.</summary>
    public TimeSeriesDataSamplesDeletionCriteria(IReadOnlyList<TimeSeriesDataSamplesDeletion> timeSeries)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        this.TimeSeries = timeSeries;
    }

    /// <summary>Gets the deletion of each time series.</summary>
    public IReadOnlyList<TimeSeriesDataSamplesDeletion> TimeSeries { get; }
}

/// <summary>
/// The options of a sample deletion.
/// </summary>
public sealed class TimeSeriesDataSamplesDeletionOptions
{
}

/// <summary>
/// The number of samples deleted from a time series.
/// </summary>
public sealed class DeletedTimeSeriesDataSamplesResult
{
    /// <summary>Initializes a new instance of the <see cref="DeletedTimeSeriesDataSamplesResult"/> class.</summary>
    public DeletedTimeSeriesDataSamplesResult(ITimeSeries timeSeries, int count)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));

        this.TimeSeries = timeSeries;
        this.Count = count;
    }

    /// <summary>Gets the time series.</summary>
    public ITimeSeries TimeSeries { get; }

    /// <summary>Gets the number of deleted samples.</summary>
    public int Count { get; }
}

/// <summary>
/// The result of a sample deletion, per time series.
/// </summary>
public sealed class DeletedDataSamplesResult
{
    /// <summary>Initializes a new instance of the <see cref="DeletedDataSamplesResult"/> class.</summary>
    public DeletedDataSamplesResult(IReadOnlyList<DeletedTimeSeriesDataSamplesResult> timeSeries)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        this.TimeSeries = timeSeries;
    }

    /// <summary>Gets the result of each time series.</summary>
    public IReadOnlyList<DeletedTimeSeriesDataSamplesResult> TimeSeries { get; }
}

/// <summary>
/// Which status records of a time series to delete: those of one status in an interval.
/// </summary>
public sealed class DataSamplesStatusRecordsDeletionCriteria
{
    /// <summary>Initializes a new instance of the <see cref="DataSamplesStatusRecordsDeletionCriteria"/> class.</summary>
    public DataSamplesStatusRecordsDeletionCriteria(IntervalTime intervalTime, DataSampleStatus status)
    {
        ValidationHelper.IsNotNull(intervalTime, nameof(intervalTime));
        ValidationHelper.IsNotNull(status, nameof(status));

        this.IntervalTime = intervalTime;
        this.Status = status;
    }

    /// <summary>Gets the interval.</summary>
    public IntervalTime IntervalTime { get; }

    /// <summary>Gets the status of the records to delete.</summary>
    public DataSampleStatus Status { get; }
}

/// <summary>
/// A time series with the criteria of the status records to delete from it.
/// </summary>
public sealed class TimeSeriesDataSamplesStatusRecordsDeletion
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesDataSamplesStatusRecordsDeletion"/> class.</summary>
    public TimeSeriesDataSamplesStatusRecordsDeletion(ITimeSeries timeSeries, DataSamplesStatusRecordsDeletionCriteria criteria)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
        ValidationHelper.IsNotNull(criteria, nameof(criteria));

        this.TimeSeries = timeSeries;
        this.Criteria = criteria;
    }

    /// <summary>Gets the time series.</summary>
    public ITimeSeries TimeSeries { get; }

    /// <summary>Gets the criteria.</summary>
    public DataSamplesStatusRecordsDeletionCriteria Criteria { get; }
}

/// <summary>
/// The status records to delete, per time series, and the updated time that a current sample
/// falling back to another record takes.
/// </summary>
public class TimeSeriesDataSamplesStatusRecordsDeletionCriteria
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesDataSamplesStatusRecordsDeletionCriteria"/> class.</summary>
    public TimeSeriesDataSamplesStatusRecordsDeletionCriteria(DateTime newUpdatedTime, IReadOnlyList<TimeSeriesDataSamplesStatusRecordsDeletion> timeSeries)
    {
        ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));

        this.NewUpdatedTime = newUpdatedTime;
        this.TimeSeries = timeSeries;
    }

    /// <summary>Gets the updated time of the samples that fall back to another record.</summary>
    public DateTime NewUpdatedTime { get; }

    /// <summary>Gets the deletion of each time series.</summary>
    public IReadOnlyList<TimeSeriesDataSamplesStatusRecordsDeletion> TimeSeries { get; }
}

/// <summary>
/// The options of a status record deletion.
/// </summary>
public sealed class TimeSeriesDataSamplesStatusRecordsDeletionOptions
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesDataSamplesStatusRecordsDeletionOptions"/> class.</summary>
    /// <param name="progress">Called with the number of time series done and their total.</param>
    public TimeSeriesDataSamplesStatusRecordsDeletionOptions(Action<int, int>? progress = null)
    {
        this.Progress = new DeletionProgress(progress);
    }

    /// <summary>Gets the progress of the deletion.</summary>
    public DeletionProgress Progress { get; }
}

/// <summary>
/// Reports how many time series of a deletion are done.
/// </summary>
public sealed class DeletionProgress
{
    private readonly Action<int, int>? report;

    /// <summary>Initializes a new instance of the <see cref="DeletionProgress"/> class.</summary>
    public DeletionProgress(Action<int, int>? report)
    {
        this.report = report;
    }

    /// <summary>Reports that <paramref name="done"/> time series of <paramref name="total"/> are done.</summary>
    public void Report(int done, int total) => this.report?.Invoke(done, total);
}
