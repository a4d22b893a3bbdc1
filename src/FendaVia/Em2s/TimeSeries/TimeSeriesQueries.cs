namespace FendaVia.Em2s.TimeSeries;

/// <summary>
/// The options and filters shared by the data sample queries.
/// </summary>
public abstract class TimeSeriesQueryBase
{
    /// <summary>Gets or sets a value indicating whether the tags of the samples are read.</summary>
    public bool IncludeTags { get; set; }

    /// <summary>Gets or sets a value indicating whether the status records of the samples are read.</summary>
    public bool IncludeRecordByStatus { get; set; }

    /// <summary>Gets or sets the validity to match; null matches any.</summary>
    public bool? IsValid { get; set; }

    /// <summary>Gets or sets the ignored state to match; null matches any.</summary>
    public bool? IsIgnored { get; set; }

    /// <summary>Gets or sets whether missing samples are matched (true) or left out (false); null matches any.</summary>
    public bool? IsMissing { get; set; }

    /// <summary>Gets the statuses to include and to exclude.</summary>
    public DataSampleStatusFilter Status { get; } = new();

    /// <summary>Gets or sets the time at which the samples are read as they stood then; null reads the current samples.</summary>
    public DateTime? SnapshotTime { get; set; }
}

/// <summary>
/// The statuses that a query includes and excludes; empty lists filter nothing.
/// </summary>
public sealed class DataSampleStatusFilter
{
    /// <summary>Gets the statuses of which a sample must have one.</summary>
    public IList<DataSampleStatus> Includes { get; } = new List<DataSampleStatus>();

    /// <summary>Gets the statuses that a sample must not have.</summary>
    public IList<DataSampleStatus> Excludes { get; } = new List<DataSampleStatus>();
}

/// <summary>
/// A query of the samples nearest a time.
/// </summary>
public sealed class InstantTimeSeriesQuery : TimeSeriesQueryBase
{
    /// <summary>Initializes a new instance of the <see cref="InstantTimeSeriesQuery"/> class.</summary>
    public InstantTimeSeriesQuery(DateTime time, int dataSampleCount = 1)
    {
        ValidationHelper.IsGreaterThan(dataSampleCount, 0, nameof(dataSampleCount));

        this.Time = time;
        this.DataSampleCount = dataSampleCount;
    }

    /// <summary>Gets the time.</summary>
    public DateTime Time { get; }

    /// <summary>Gets the number of samples to read.</summary>
    public int DataSampleCount { get; }

    /// <summary>Gets or sets a value indicating whether the samples at or after the time are read, instead of those at or before it.</summary>
    public bool AfterTime { get; set; }
}

/// <summary>
/// A query of the samples of an interval, both bounds included.
/// </summary>
public sealed class IntervalTimeSeriesQuery : TimeSeriesQueryBase
{
    /// <summary>Initializes a new instance of the <see cref="IntervalTimeSeriesQuery"/> class.</summary>
    public IntervalTimeSeriesQuery(DateTime startTime, DateTime endTime)
    {
        this.StartTime = startTime;
        this.EndTime = endTime;
    }

    /// <summary>Gets the start of the interval.</summary>
    public DateTime StartTime { get; }

    /// <summary>Gets the end of the interval.</summary>
    public DateTime EndTime { get; }
}
