namespace FendaVia.Em2s.TimeSeries;

using System.Collections.ObjectModel;

/// <summary>
/// A stored comment on data samples.
/// </summary>
public interface IDataSamplesCommentPersistence
{
    /// <summary>Gets the identity.</summary>
    int Id { get; }

    /// <summary>Gets the type.</summary>
    string Type { get; }

    /// <summary>Gets the message.</summary>
    string Message { get; }

    /// <summary>Gets who created the comment.</summary>
    string CreatedBy { get; }

    /// <summary>Gets when the comment was created.</summary>
    DateTime CreatedDateTime { get; }

    /// <summary>Gets who last updated the comment.</summary>
    string UpdatedBy { get; }

    /// <summary>Gets when the comment was last updated.</summary>
    DateTime UpdatedDateTime { get; }
}

/// <summary>
/// A comment to create and the sample times it is linked to; the caller provides it.
/// </summary>
public interface IDataSamplesCommentCreationPersistence
{
    /// <summary>Gets the type.</summary>
    string Type { get; }

    /// <summary>Gets the message.</summary>
    string Message { get; }

    /// <summary>Gets who created the comment.</summary>
    string CreatedBy { get; }

    /// <summary>Gets when the comment was created.</summary>
    DateTime CreatedDateTime { get; }

    /// <summary>Gets who last updated the comment.</summary>
    string UpdatedBy { get; }

    /// <summary>Gets when the comment was last updated.</summary>
    DateTime UpdatedDateTime { get; }

    /// <summary>Gets the sample times the comment is linked to.</summary>
    IReadOnlyCollection<DateTime> Times { get; }
}

/// <summary>
/// The comments linked to one sample time.
/// </summary>
public interface IDataSamplesCommentTimePersistence
{
    /// <summary>Gets the sample time.</summary>
    DateTime Time { get; }

    /// <summary>Gets the comments.</summary>
    ReadOnlyCollection<IDataSamplesCommentPersistence> Comments { get; }
}

/// <summary>
/// The links of a comment to remove, by sample time.
/// </summary>
public sealed class DataSamplesCommentDeletion
{
    /// <summary>Initializes a new instance of the <see cref="DataSamplesCommentDeletion"/> class.</summary>
    public DataSamplesCommentDeletion(int id, IReadOnlyCollection<DateTime> times)
    {
        ValidationHelper.IsNotNull(times, nameof(times));

        this.Id = id;
        this.Times = times;
    }

    /// <summary>Gets the comment identity.</summary>
    public int Id { get; }

    /// <summary>Gets the sample times whose links are removed.</summary>
    public IReadOnlyCollection<DateTime> Times { get; }
}

/// <summary>
/// Which comments to find: one by its identity, else those of an interval, else all.
/// </summary>
public sealed class DataSamplesCommentCriteria
{
    /// <summary>Gets or sets the comment identity.</summary>
    public int? Id { get; set; }

    /// <summary>Gets or sets the interval of the sample times.</summary>
    public IntervalTime IntervalTime { get; set; } = new(null, null);
}

/// <summary>
/// A storage of comments on data samples.
/// </summary>
public interface IDataSamplesCommentRepository
{
    /// <summary>Creates a comment linked to sample times of a time series and returns its identity.</summary>
    Task<int> CreateAsync(TimeSeriesDataContainer dataContainer, ITimeSeries timeSeries, IDataSamplesCommentCreationPersistence commentCreationPersistance, CancellationToken cancellationToken = default);

    /// <summary>Removes links of a comment.</summary>
    Task DeleteAsync(TimeSeriesDataContainer dataContainer, ITimeSeries timeSeries, DataSamplesCommentDeletion dataSampleCommentDeletionCriteria, CancellationToken cancellationToken = default);

    /// <summary>Finds the comments of a time series, grouped by sample time.</summary>
    Task<IReadOnlyCollection<IDataSamplesCommentTimePersistence>> FindAsync(TimeSeriesDataContainer dataContainer, ITimeSeries timeSeries, DataSamplesCommentCriteria criteria, CancellationToken cancellationToken = default);

    /// <summary>Updates the message, type and update stamp of a comment.</summary>
    Task UpdateAsync(IDataSamplesCommentPersistence dataSamplesCommentUpdates, CancellationToken cancellationToken = default);
}
