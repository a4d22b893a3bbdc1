namespace FendaVia.Em2s.TimeSeries.DataSamples;

/// <summary>
/// The quality of a data sample.
/// </summary>
public enum DataSampleQuality : byte
{
    /// <summary>Good.</summary>
    Good = 0,

    /// <summary>Uncertain.</summary>
    Uncertain = 1,

    /// <summary>Bad.</summary>
    Bad = 2,
}

/// <summary>
/// Creates data samples.
/// </summary>
public static class DataSample
{
    /// <summary>Starts a sample of <paramref name="value"/> at <paramref name="time"/>, updated at that time.</summary>
    public static DataSampleBuilder<TValue> Create<TValue>(DateTime time, TValue value) => new(time, time, false, value);
}

/// <summary>
/// A data sample: the value of a time series at a time, with its status, quality, flags, tags
/// and, when read with them, the records of each status saved for that time.
/// </summary>
public sealed class DataSample<TValue>
{
    private readonly TValue value;

    internal DataSample(DataSampleBuilder<TValue> builder, IReadOnlyDictionary<DataSampleStatus, DataSample<TValue>> recordByStatus)
    {
        this.Time = builder.Time;
        this.UpdatedTime = builder.UpdatedTime;
        this.IsMissing = builder.IsMissing;
        this.value = builder.Value;
        this.Status = builder.Status;
        this.Quality = builder.Quality;
        this.IsIgnored = builder.IsIgnored;
        this.IsValid = builder.IsValid;
        this.Tags = builder.Tags.ToArray();
        this.RecordByStatus = recordByStatus;
    }

    /// <summary>Gets the time.</summary>
    public DateTime Time { get; }

    /// <summary>Gets the time of the last update.</summary>
    public DateTime UpdatedTime { get; }

    /// <summary>Gets a value indicating whether the value is missing.</summary>
    public bool IsMissing { get; }

    /// <summary>Gets the value; a missing sample has none.</summary>
    public TValue Value => this.IsMissing ? throw new InvalidOperationException("A missing data sample has no value.") : this.value;

    /// <summary>Gets the status.</summary>
    public DataSampleStatus Status { get; }

    /// <summary>Gets the quality.</summary>
    public DataSampleQuality Quality { get; }

    /// <summary>Gets a value indicating whether the sample is ignored.</summary>
    public bool IsIgnored { get; }

    /// <summary>Gets a value indicating whether the sample is valid.</summary>
    public bool IsValid { get; }

    /// <summary>Gets the tags.</summary>
    public IReadOnlyList<DataSampleTag> Tags { get; }

    /// <summary>Gets the record of each status read with the sample.</summary>
    public IReadOnlyDictionary<DataSampleStatus, DataSample<TValue>> RecordByStatus { get; }

    /// <summary>Starts a missing sample.</summary>
    public static DataSampleBuilder<TValue> CreateMissing(DateTime time, DateTime updatedTime) => new(time, updatedTime, true, default!);
}

/// <summary>
/// Builds a <see cref="DataSample{TValue}"/>.
/// </summary>
public sealed class DataSampleBuilder<TValue>
{
    private readonly Dictionary<DataSampleStatus, DataSampleRecordBuilder<TValue>> records = new();

    internal DataSampleBuilder(DateTime time, DateTime updatedTime, bool isMissing, TValue value)
    {
        this.Time = time;
        this.UpdatedTime = updatedTime;
        this.IsMissing = isMissing;
        this.Value = value;
        this.RecordByStatus = new RecordCollectionBuilder(this);
    }

    internal DateTime Time { get; }

    internal DateTime UpdatedTime { get; private set; }

    internal bool IsMissing { get; }

    internal TValue Value { get; }

    internal DataSampleStatus Status { get; private set; } = DataSampleStatus.FromPriority(0);

    internal DataSampleQuality Quality { get; private set; }

    internal bool IsIgnored { get; private set; }

    internal bool IsValid { get; private set; } = true;

    /// <summary>Gets the tags.</summary>
    public DataSampleTagCollectionBuilder Tags { get; } = new();

    /// <summary>Gets the records of each status.</summary>
    public RecordCollectionBuilder RecordByStatus { get; }

    /// <summary>Converts the builder to the sample it builds.</summary>
    public static explicit operator DataSample<TValue>(DataSampleBuilder<TValue> builder) => builder.Build();

    /// <summary>Sets the status.</summary>
    public DataSampleBuilder<TValue> WithStatus(DataSampleStatus status)
    {
        ValidationHelper.IsNotNull(status, nameof(status));
        this.Status = status;
        return this;
    }

    /// <summary>Sets the time of the last update.</summary>
    public DataSampleBuilder<TValue> WithUpdatedTime(DateTime updatedTime)
    {
        this.UpdatedTime = updatedTime;
        return this;
    }

    /// <summary>Sets the quality.</summary>
    public DataSampleBuilder<TValue> WithQuality(DataSampleQuality quality)
    {
        this.Quality = quality;
        return this;
    }

    /// <summary>Sets the ignored state.</summary>
    public DataSampleBuilder<TValue> WithIgnoredState(bool isIgnored)
    {
        this.IsIgnored = isIgnored;
        return this;
    }

    /// <summary>Sets the validity.</summary>
    public DataSampleBuilder<TValue> WithValidity(bool isValid)
    {
        this.IsValid = isValid;
        return this;
    }

    /// <summary>Builds the sample with its records.</summary>
    public DataSample<TValue> Build() => new(
        this,
        this.records.ToDictionary(record => record.Key, record => new DataSample<TValue>(record.Value.Sample, new Dictionary<DataSampleStatus, DataSample<TValue>>())));

    /// <summary>
    /// The records of each status of a sample being built.
    /// </summary>
    public sealed class RecordCollectionBuilder
    {
        private readonly DataSampleBuilder<TValue> owner;

        internal RecordCollectionBuilder(DataSampleBuilder<TValue> owner)
        {
            this.owner = owner;
        }

        /// <summary>Sets the record of <paramref name="status"/> to <paramref name="value"/>.</summary>
        public DataSampleRecordBuilder<TValue> Set(DataSampleStatus status, TValue value) =>
            this.Add(status, new DataSampleBuilder<TValue>(this.owner.Time, this.owner.Time, false, value));

        /// <summary>Sets the record of <paramref name="status"/> to a missing value.</summary>
        public DataSampleRecordBuilder<TValue> SetMissing(DataSampleStatus status) =>
            this.Add(status, new DataSampleBuilder<TValue>(this.owner.Time, this.owner.Time, true, default!));

        private DataSampleRecordBuilder<TValue> Add(DataSampleStatus status, DataSampleBuilder<TValue> sample)
        {
            ValidationHelper.IsNotNull(status, nameof(status));

            var record = new DataSampleRecordBuilder<TValue>(sample.WithStatus(status));
            this.owner.records[status] = record;
            return record;
        }
    }
}

/// <summary>
/// Builds the record of one status of a data sample.
/// </summary>
public sealed class DataSampleRecordBuilder<TValue>
{
    internal DataSampleRecordBuilder(DataSampleBuilder<TValue> sample)
    {
        this.Sample = sample;
    }

    /// <summary>Gets the tags.</summary>
    public DataSampleTagCollectionBuilder Tags => this.Sample.Tags;

    internal DataSampleBuilder<TValue> Sample { get; }

    /// <summary>Sets the time of the last update.</summary>
    public DataSampleRecordBuilder<TValue> WithUpdatedTime(DateTime updatedTime)
    {
        this.Sample.WithUpdatedTime(updatedTime);
        return this;
    }

    /// <summary>Sets the quality.</summary>
    public DataSampleRecordBuilder<TValue> WithQuality(DataSampleQuality quality)
    {
        this.Sample.WithQuality(quality);
        return this;
    }

    /// <summary>Sets the ignored state.</summary>
    public DataSampleRecordBuilder<TValue> WithIgnoredState(bool isIgnored)
    {
        this.Sample.WithIgnoredState(isIgnored);
        return this;
    }

    /// <summary>Sets the validity.</summary>
    public DataSampleRecordBuilder<TValue> WithValidity(bool isValid)
    {
        this.Sample.WithValidity(isValid);
        return this;
    }
}
