namespace FendaVia.Em2s.TimeSeries;

using System.Collections;

/// <summary>
/// A tag of a data sample: a name with an optional value.
/// </summary>
public sealed class DataSampleTag
{
    /// <summary>Initializes a new instance of the <see cref="DataSampleTag"/> class.</summary>
    public DataSampleTag(string name, string? value = null)
    {
        ValidationHelper.IsNotNullOrWhiteSpace(name, nameof(name));

        this.Name = name;
        this.Value = value;
    }

    /// <summary>Gets the name.</summary>
    public string Name { get; }

    /// <summary>Gets the value, null for a tag with a name only.</summary>
    public string? Value { get; }
}

/// <summary>
/// The tags of a data sample being built.
/// </summary>
public sealed class DataSampleTagCollectionBuilder : IReadOnlyCollection<DataSampleTag>
{
    private readonly List<DataSampleTag> tags = new();

    /// <inheritdoc/>
    public int Count => this.tags.Count;

    /// <summary>Adds a tag.</summary>
    public DataSampleTagCollectionBuilder Add(string name, string? value = null)
    {
        this.tags.Add(new DataSampleTag(name, value));
        return this;
    }

    /// <inheritdoc/>
    public IEnumerator<DataSampleTag> GetEnumerator() => this.tags.GetEnumerator();

    /// <inheritdoc/>
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}
