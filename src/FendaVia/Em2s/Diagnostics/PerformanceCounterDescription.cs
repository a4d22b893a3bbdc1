namespace FendaVia.Em2s.Diagnostics;

using System.Diagnostics;

/// <summary>
/// Describes a performance counter: its category, name, help text and type.
/// </summary>
public sealed class PerformanceCounterDescription
{
    /// <summary>Initializes a new instance of the <see cref="PerformanceCounterDescription"/> class.</summary>
    public PerformanceCounterDescription(string categoryName, string name, string help, PerformanceCounterType type)
    {
        this.CategoryName = categoryName;
        this.Name = name;
        this.Help = help;
        this.Type = type;
    }

    /// <summary>Gets the category name.</summary>
    public string CategoryName { get; }

    /// <summary>Gets the counter name.</summary>
    public string Name { get; }

    /// <summary>Gets the help text.</summary>
    public string Help { get; }

    /// <summary>Gets the counter type.</summary>
    public PerformanceCounterType Type { get; }
}
