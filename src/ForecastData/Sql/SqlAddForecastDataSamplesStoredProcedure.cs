/*
 * Describes the stored procedure that adds forecast data samples to a forecast table set, with a
 * name built from the set's value type.
 */
namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql;

using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s.TimeSeries.Sql;

[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Exposing entire description for better readability.")]
internal sealed class SqlAddForecastDataSamplesStoredProcedure : SqlAddDataSamplesStoredProcedure
{
    /// <summary>
    /// For the table set whose ValueTypeName is "Double", the procedure name becomes
    /// "AddForecastDataSampleDouble".
    /// </summary>
    public SqlAddForecastDataSamplesStoredProcedure(
        ISqlDataSampleTableSetDescription tables,
        SqlDataSampleTableDescription table)
        : base(tables, table, "AddForecastDataSample" + tables.ValueTypeName)
    {
        ValidationHelper.IsNotNull(tables, nameof(tables));
        ValidationHelper.IsNotNull(table, nameof(table));
    }
}
