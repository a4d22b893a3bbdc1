namespace FendaVia.Em2s.TimeSeries;

/// <summary>
/// A stored time series data container, known by its identity.
/// </summary>
public sealed class TimeSeriesDataContainer
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesDataContainer"/> class.</summary>
    public TimeSeriesDataContainer(int id)
    {
        ValidationHelper.IsValidId(id, nameof(id));
        this.Id = id;
    }

    /// <summary>Gets the identity of the container.</summary>
    public int Id { get; }
}

/// <summary>
/// The saved information of a time series data container.
/// </summary>
public interface ITimeSeriesDataContainerInfo
{
    /// <summary>Gets the identity, null for a container not saved yet.</summary>
    int? Id { get; }

    /// <summary>Gets the name.</summary>
    string Name { get; }
}

/// <summary>
/// The criteria of a search for time series data containers.
/// </summary>
public sealed class TimeSeriesDataContainerCriteria
{
    /// <summary>Gets or sets the name to match; null matches every container.</summary>
    public string? Name { get; set; }
}

/// <summary>
/// A storage of time series data containers.
/// </summary>
public interface ITimeSeriesDataContainerRepository
{
    /// <summary>Finds the containers matching <paramref name="criteria"/>.</summary>
    Task<IReadOnlyList<ITimeSeriesDataContainerInfo>> FindAsync(TimeSeriesDataContainerCriteria criteria, CancellationToken cancellationToken = default);

    /// <summary>Saves <paramref name="dataContainer"/> and returns its identity.</summary>
    Task<int> SaveAsync(ITimeSeriesDataContainerInfo dataContainer, CancellationToken cancellationToken = default);
}

/// <summary>
/// Thrown when a time series data container does not exist.
/// </summary>
public class TimeSeriesDataContainerNotFoundException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="TimeSeriesDataContainerNotFoundException"/> class.</summary>
    public TimeSeriesDataContainerNotFoundException(string message)
        : base(message)
    {
    }
}
