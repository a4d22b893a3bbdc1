using FendaVia.Em2s.Data.Sql;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represents the description of a SQL table containing historical data samples.
/// </summary>
public partial class HistoryDataSampleSqlTableDescription : SqlTableDescriptionBase
{
    /// <summary>
    /// Gets the column name for the arrival time of a data sample.
    /// </summary>
    public string ArrivalTimeColumnName { get; } = "ArrivalTime";

    /// <summary>
    /// Gets the column name for  the value type.
    /// </summary>
    public string ValueTypeColumnName { get; } = "ValueType";
}
