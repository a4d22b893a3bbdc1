namespace FendaVia.Em2s.Data.Sql;

/// <summary>
/// The direction of an ORDER BY.
/// </summary>
public enum SortOrder
{
    /// <summary>Smallest first.</summary>
    Ascending,

    /// <summary>Largest first.</summary>
    Descending,
}
