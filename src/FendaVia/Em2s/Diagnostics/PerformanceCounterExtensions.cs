namespace FendaVia.Em2s.Diagnostics;

/// <summary>
/// Extensions of <see cref="IPerformanceCounter"/>.
/// </summary>
public static class PerformanceCounterExtensions
{
    /// <summary>Adds one to <paramref name="counter"/>.</summary>
    public static void Increment(this IPerformanceCounter counter)
    {
        ValidationHelper.IsNotNull(counter, nameof(counter));
        counter.IncrementBy(1);
    }
}
