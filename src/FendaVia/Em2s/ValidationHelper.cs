namespace FendaVia.Em2s;

using System.Collections;

/// <summary>
/// Checks arguments and state, throwing the matching exception when a check fails.
/// </summary>
public static class ValidationHelper
{
    /// <summary>Throws <see cref="ArgumentNullException"/> when <paramref name="value"/> is null.</summary>
    public static void IsNotNull(object? value, string? name = null)
    {
        if (value is null)
        {
            throw new ArgumentNullException(name);
        }
    }

    /// <summary>Throws when <paramref name="value"/> is null, empty or whitespace.</summary>
    public static void IsNotNullOrWhiteSpace(string? value, string? name = null)
    {
        IsNotNull(value, name);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("The value must not be empty or whitespace.", name);
        }
    }

    /// <summary>Throws when <paramref name="id"/> is not a positive identity.</summary>
    public static void IsValidId(int id, string? name = null)
    {
        if (id <= 0)
        {
            throw new ArgumentOutOfRangeException(name, id, "The identity must be greater than zero.");
        }
    }

    /// <summary>Throws when <paramref name="id"/> has a value that is not a positive identity.</summary>
    public static void IsValidId(int? id, string? name = null)
    {
        if (id.HasValue)
        {
            IsValidId(id.Value, name);
        }
    }

    /// <summary>Throws when <paramref name="id"/> is <see cref="Guid.Empty"/>.</summary>
    public static void IsValidId(Guid id, string? name = null)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("The identity must not be empty.", name);
        }
    }

    /// <summary>Throws when <paramref name="value"/> is outside [<paramref name="min"/>, <paramref name="max"/>].</summary>
    public static void IsBetween(int value, int min, int max, string? name = null)
    {
        if (value < min || value > max)
        {
            throw new ArgumentOutOfRangeException(name, value, $"The value must be between {min} and {max}.");
        }
    }

    /// <summary>Throws when <paramref name="value"/> is not of <see cref="DateTimeKind.Utc"/> kind.</summary>
    public static void IsUtcDateTime(DateTime value, string? name = null)
    {
        if (value.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("The time must be a UTC time.", name);
        }
    }

    /// <summary>Throws when <paramref name="value"/> has a value that is not UTC.</summary>
    public static void IsUtcDateTime(DateTime? value, string? name = null)
    {
        if (value.HasValue)
        {
            IsUtcDateTime(value.Value, name);
        }
    }

    /// <summary>Throws when <paramref name="value"/> has a fraction of a second.</summary>
    public static void HasNoMillisecond(DateTime value, string? name = null)
    {
        if (value.Ticks % TimeSpan.TicksPerSecond != 0)
        {
            throw new ArgumentException("The time must not have a fraction of a second.", name);
        }
    }

    /// <summary>Throws when <paramref name="value"/> has a value with a fraction of a second.</summary>
    public static void HasNoMillisecond(DateTime? value, string? name = null)
    {
        if (value.HasValue)
        {
            HasNoMillisecond(value.Value, name);
        }
    }

    /// <summary>Throws a <typeparamref name="TException"/> built from <paramref name="name"/> when <paramref name="condition"/> is false.</summary>
    public static void IsTrue<TException>(bool condition, string? name = null)
        where TException : Exception
    {
        if (!condition)
        {
            throw (TException)Activator.CreateInstance(typeof(TException), name)!;
        }
    }

    /// <summary>Throws when <paramref name="value"/> is not greater than <paramref name="limit"/>.</summary>
    public static void IsGreaterThan(int value, int limit, string? name = null)
    {
        if (value <= limit)
        {
            throw new ArgumentOutOfRangeException(name, value, $"The value must be greater than {limit}.");
        }
    }

    /// <summary>Throws when <paramref name="value"/> is less than <paramref name="limit"/>.</summary>
    public static void IsGreaterOrEqualThan(int value, int limit, string? name = null)
    {
        if (value < limit)
        {
            throw new ArgumentOutOfRangeException(name, value, $"The value must be greater than or equal to {limit}.");
        }
    }

    /// <summary>Throws when <paramref name="items"/> is null or holds a null item.</summary>
    public static void AllItemsAreNotNull(IEnumerable? items, string? name = null)
    {
        IsNotNull(items, name);
        foreach (object? item in items!)
        {
            if (item is null)
            {
                throw new ArgumentException("The collection must not hold a null item.", name);
            }
        }
    }

    /// <summary>Throws when <paramref name="value"/> is not a defined value of its enumeration.</summary>
    public static void IsDefined(Enum value, string? name = null)
    {
        IsNotNull(value, name);
        if (!Enum.IsDefined(value.GetType(), value))
        {
            throw new ArgumentOutOfRangeException(name, value, "The value is not defined by its enumeration.");
        }
    }
}
