namespace FendaVia.Em2s.Diagnostics.Metrics;

using System.Diagnostics.Metrics;

/// <summary>
/// The metrics of the SQL time series repositories: how long instant, interval and saving
/// queries take, in milliseconds. Register one in the services that the application hands on.
/// </summary>
public sealed class SqlTimeSeriesPerformanceInstrumentation : IDisposable
{
    /// <summary>The name of the meter.</summary>
    public const string MeterName = "FendaVia.Em2s.TimeSeries.Sql";

    private readonly Meter meter = new(MeterName);

    /// <summary>Initializes a new instance of the <see cref="SqlTimeSeriesPerformanceInstrumentation"/> class.</summary>
    public SqlTimeSeriesPerformanceInstrumentation()
    {
        this.InstantQueryDuration = this.meter.CreateHistogram<double>("em2s.timeseries.instant_query.duration", "ms");
        this.IntervalQueryDuration = this.meter.CreateHistogram<double>("em2s.timeseries.interval_query.duration", "ms");
        this.SavingQueryDuration = this.meter.CreateHistogram<double>("em2s.timeseries.saving_query.duration", "ms");
    }

    /// <summary>Gets the durations of instant queries.</summary>
    public Histogram<double> InstantQueryDuration { get; }

    /// <summary>Gets the durations of interval queries.</summary>
    public Histogram<double> IntervalQueryDuration { get; }

    /// <summary>Gets the durations of saving queries.</summary>
    public Histogram<double> SavingQueryDuration { get; }

    /// <summary>Releases the meter.</summary>
    public void Dispose() => this.meter.Dispose();
}
