namespace FendaVia.Em2s;

/// <summary>
/// Provides UTC time bounds and kind helpers.
/// </summary>
public static class DateTimeHelper
{
    /// <summary>Gets the smallest UTC time with whole seconds.</summary>
    public static DateTime UtcMinValueInSeconds { get; } = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

    /// <summary>Gets the largest UTC time with whole seconds.</summary>
    public static DateTime UtcMaxValueInSeconds { get; } =
        new DateTime(DateTime.MaxValue.Ticks - (DateTime.MaxValue.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);

    /// <summary>Gives <paramref name="value"/> the <paramref name="kind"/>, keeping null as null.</summary>
    public static DateTime? SpecifyKind(DateTime? value, DateTimeKind kind) =>
        value.HasValue ? DateTime.SpecifyKind(value.Value, kind) : null;
}
