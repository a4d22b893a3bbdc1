namespace FendaVia.Em2s.Diagnostics;

/// <summary>
/// Creates performance counters. Operating system counters are Windows only, so the counters
/// count in memory.
/// </summary>
public static class PerformanceCounterHelper
{
    /// <summary>Creates the counter that <paramref name="description"/> describes for <paramref name="application"/>.</summary>
    public static IPerformanceCounter Create(ISiteApplicationInstance application, PerformanceCounterDescription description)
    {
        ValidationHelper.IsNotNull(application, nameof(application));
        ValidationHelper.IsNotNull(description, nameof(description));

        return new MemoryPerformanceCounter();
    }

    private sealed class MemoryPerformanceCounter : IPerformanceCounter
    {
        private long value;

        public long RawValue => Interlocked.Read(ref this.value);

        public void IncrementBy(long value) => Interlocked.Add(ref this.value, value);

        public void Dispose()
        {
        }
    }
}
