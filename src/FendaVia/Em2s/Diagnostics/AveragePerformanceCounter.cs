namespace FendaVia.Em2s.Diagnostics;

/// <summary>
/// An average: each increment adds to a total counter and one to a base counter.
/// </summary>
public sealed class AveragePerformanceCounter : IPerformanceCounter
{
    private readonly IPerformanceCounter total;
    private readonly IPerformanceCounter count;

    /// <summary>Initializes a new instance of the <see cref="AveragePerformanceCounter"/> class.</summary>
    public AveragePerformanceCounter(IPerformanceCounter total, IPerformanceCounter count)
    {
        ValidationHelper.IsNotNull(total, nameof(total));
        ValidationHelper.IsNotNull(count, nameof(count));

        this.total = total;
        this.count = count;
    }

    /// <summary>Gets the average of the increments, zero before the first one.</summary>
    public long RawValue => this.count.RawValue == 0 ? 0 : this.total.RawValue / this.count.RawValue;

    /// <summary>Adds <paramref name="value"/> to the total and one to the base.</summary>
    public void IncrementBy(long value)
    {
        this.total.IncrementBy(value);
        this.count.IncrementBy(1);
    }

    /// <summary>Does nothing: the two counters belong to their creator.</summary>
    public void Dispose()
    {
    }
}
