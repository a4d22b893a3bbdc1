namespace FendaVia.Em2s.TimeSeries;

/// <summary>
/// The status of a data sample, ranked by its priority: a time holds one record per status and
/// its current sample is the record of highest priority.
/// </summary>
public sealed class DataSampleStatus : IEquatable<DataSampleStatus>
{
    private DataSampleStatus(byte priority)
    {
        this.Priority = priority;
    }

    /// <summary>Gets the priority.</summary>
    public byte Priority { get; }

    /// <summary>Gets the status of <paramref name="priority"/>.</summary>
    public static DataSampleStatus FromPriority(byte priority) => new(priority);

    /// <inheritdoc/>
    public bool Equals(DataSampleStatus? other) => other is not null && other.Priority == this.Priority;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => this.Equals(obj as DataSampleStatus);

    /// <inheritdoc/>
    public override int GetHashCode() => this.Priority;

    /// <inheritdoc/>
    public override string ToString() => this.Priority.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
