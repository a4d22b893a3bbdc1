namespace FendaVia.Em2s.Diagnostics;

using System.Diagnostics;

/// <summary>
/// Adds the ticks elapsed between its creation and its disposal to a counter.
/// </summary>
public sealed class PerformanceCounterStopwatchScope : IDisposable
{
    private readonly IPerformanceCounter counter;
    private readonly long start = Stopwatch.GetTimestamp();

    /// <summary>Initializes a new instance of the <see cref="PerformanceCounterStopwatchScope"/> class.</summary>
    public PerformanceCounterStopwatchScope(IPerformanceCounter counter)
    {
        ValidationHelper.IsNotNull(counter, nameof(counter));
        this.counter = counter;
    }

    /// <summary>Adds the elapsed ticks to the counter.</summary>
    public void Dispose() => this.counter.IncrementBy(Stopwatch.GetTimestamp() - this.start);
}
