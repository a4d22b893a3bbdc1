namespace FendaVia.Em2s;

/// <summary>
/// Extensions of <see cref="IEnumerable{T}"/>.
/// </summary>
public static class EnumerableExtensions
{
    /// <summary>Splits <paramref name="source"/> into consecutive blocks of at most <paramref name="blockSize"/> items.</summary>
    public static IEnumerable<IReadOnlyList<T>> Split<T>(this IEnumerable<T> source, int blockSize)
    {
        ValidationHelper.IsNotNull(source, nameof(source));
        ValidationHelper.IsGreaterThan(blockSize, 0, nameof(blockSize));

        return source.Chunk(blockSize);
    }
}
