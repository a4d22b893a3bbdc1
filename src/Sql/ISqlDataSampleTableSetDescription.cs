using System.Data;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Stores a SQL data sample table set description.
    /// </summary>
    internal interface ISqlDataSampleTableSetDescription
    {
        string ValueTypeName { get; }

        SqlDbType ValueType { get; }

        /// <summary>
        /// Null when the value type has no length limit.
        /// </summary>
        long? ValueMaxLength { get; }

        SqlDataSampleTableDescription DataSamples { get; }
    }
}
