namespace FendaVia.Em2s.TimeSeries;

/// <summary>
/// A time series, known by its unique identity; the caller provides it.
/// </summary>
public interface ITimeSeries
{
    /// <summary>Gets the unique identity of the time series.</summary>
    Guid Id { get; }
}

/// <summary>
/// A time series of <typeparamref name="TValue"/> values; the caller provides it.
/// </summary>
public interface ITimeSeries<TValue> : ITimeSeries
{
}

/// <summary>
/// The properties of a time series that its owner saves.
/// </summary>
public interface ITimeSeriesPersistableProperties
{
    /// <summary>Gets the time when the time series data has been last computed.</summary>
    DateTime? LastComputeTime { get; }

    /// <summary>Gets the time at which the time series has been locked, null when it is not.</summary>
    DateTime? LockTime { get; }
}

/// <summary>
/// The properties of a stored time series.
/// </summary>
public interface ITimeSeriesProperties : ITimeSeriesPersistableProperties
{
    /// <summary>Gets the time of the earliest data sample, null without samples.</summary>
    DateTime? FirstDataSampleTime { get; }

    /// <summary>Gets the time of the latest data sample, null without samples.</summary>
    DateTime? LastDataSampleTime { get; }
}
