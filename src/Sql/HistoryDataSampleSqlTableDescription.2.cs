using FendaVia.Em2s.Data.Sql;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represents the description of a SQL table containing historical data samples.
/// </summary>
public class HistoryDataSampleSqlTableDescription : SqlTableDescriptionBase
{
    /// <summary>
    /// Gets the name of the table.
    /// </summary>
    public string Name { get; } = "Name";

    /// <summary>
    /// Gets the column name for the arrival time of a data sample.
    /// </summary>
    public string ArrivalTimeColumnName { get; } = "ArrivalTime";

    /// <summary>
    /// Gets the column name for the time.
    /// </summary>
    public string TimeColumnName { get; } = "Time";

    /// <summary>
    /// Gets the column name for the updated time.
    /// </summary>
    public string UpdatedTimeColumnName { get; } = "UpdatedTime";

    /// <summary>
    /// Gets the column name for the value.
    /// </summary>
    public string ValueColumnName { get; } = "Value";

    /// <summary>
    /// Gets the column name for  the value type.
    /// </summary>
    public string ValueTypeColumnName { get; } = "ValueType";

    /// <summary>
    /// Gets the column name for the status.
    /// </summary>
    public string StatusColumnName { get; } = "Status";

    /// <summary>
    /// Gets the column name for the quality.
    /// </summary>
    public string QualityColumnName { get; } = "Quality";

    /// <summary>
    /// Gets the column name indicating whether the data sample is valid.
    /// </summary>
    public string IsValidColumnName { get; } = "IsValid";

    /// <summary>
    /// Gets the column name indicating whether the data sample is ignored.
    /// </summary>
    public string IsIgnoredColumnName { get; } = "IsIgnored";

    /// <summary>
    /// Gets the column name for the instance ID.
    /// </summary>
    public string InstanceIdColumnName { get; } = "InstanceId";

    /// <summary>
    /// Gets the column name for the tags.
    /// </summary>
    public string TagsColumnName { get; } = "Tags";
}
