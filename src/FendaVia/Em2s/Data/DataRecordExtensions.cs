namespace FendaVia.Em2s.Data;

using System.Data;

/// <summary>
/// Extensions of <see cref="IDataRecord"/>.
/// </summary>
public static class DataRecordExtensions
{
    /// <summary>Gets the time at <paramref name="ordinal"/>, or null for a database null.</summary>
    public static DateTime? GetDateTimeNull(this IDataRecord record, int ordinal) =>
        record.IsDBNull(ordinal) ? null : record.GetDateTime(ordinal);
}
