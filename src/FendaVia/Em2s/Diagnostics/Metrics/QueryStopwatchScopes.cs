namespace FendaVia.Em2s.Diagnostics.Metrics;

using System.Diagnostics;
using System.Diagnostics.Metrics;

/// <summary>
/// Records the milliseconds between its creation and its disposal into a histogram.
/// </summary>
public abstract class HistogramStopwatchScope : IDisposable
{
    private readonly Histogram<double> histogram;
    private readonly long start = Stopwatch.GetTimestamp();

    /// <summary>Initializes a new instance of the <see cref="HistogramStopwatchScope"/> class.</summary>
    protected HistogramStopwatchScope(Histogram<double> histogram)
    {
        this.histogram = histogram;
    }

    /// <summary>Records the elapsed milliseconds.</summary>
    public void Dispose() => this.histogram.Record(Stopwatch.GetElapsedTime(this.start).TotalMilliseconds);
}

/// <summary>Times an instant query.</summary>
public sealed class InstantQueryStopwatchScope : HistogramStopwatchScope
{
    /// <summary>Initializes a new instance of the <see cref="InstantQueryStopwatchScope"/> class.</summary>
    public InstantQueryStopwatchScope(SqlTimeSeriesPerformanceInstrumentation instrumentation)
        : base(instrumentation.InstantQueryDuration)
    {
    }
}

/// <summary>Times an interval query.</summary>
public sealed class IntervalQueryStopwatchScope : HistogramStopwatchScope
{
    /// <summary>Initializes a new instance of the <see cref="IntervalQueryStopwatchScope"/> class.</summary>
    public IntervalQueryStopwatchScope(SqlTimeSeriesPerformanceInstrumentation instrumentation)
        : base(instrumentation.IntervalQueryDuration)
    {
    }
}

/// <summary>Times a saving query.</summary>
public sealed class SavingQueryStopWatchScope : HistogramStopwatchScope
{
    /// <summary>Initializes a new instance of the <see cref="SavingQueryStopWatchScope"/> class.</summary>
    public SavingQueryStopWatchScope(SqlTimeSeriesPerformanceInstrumentation instrumentation)
        : base(instrumentation.SavingQueryDuration)
    {
    }
}
