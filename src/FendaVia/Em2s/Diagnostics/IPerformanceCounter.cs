namespace FendaVia.Em2s.Diagnostics;

/// <summary>
/// A counter that accumulates a value.
/// </summary>
public interface IPerformanceCounter : IDisposable
{
    /// <summary>Gets the accumulated value.</summary>
    long RawValue { get; }

    /// <summary>Adds <paramref name="value"/> to the counter.</summary>
    void IncrementBy(long value);
}
