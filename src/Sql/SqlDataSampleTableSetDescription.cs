/*
 * Holds two table sets, binary and double, as static instances, and the private constructor keeps
 * them the only ones. Each records the SQL type and optional maximum length of its Value column
 * and owns a sample table description named after its value type.
 */
using System.Data;
using Microsoft.Data.SqlClient.Server;
using FendaVia.Em2s.Diagnostics;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Provides an aggregation of tables through an identifier and a value type, for multiple types of column value.
/// </summary>
/// <remarks>This class cannot be inherited.</remarks>
internal sealed class SqlDataSampleTableSetDescription : ISqlDataSampleTableSetDescription
{
    private static readonly SqlDataSampleTableSetDescription binary
        = new SqlDataSampleTableSetDescription("Binary", SqlDbType.VarBinary, SqlMetaData.Max);

    private static readonly SqlDataSampleTableSetDescription @double
        = new SqlDataSampleTableSetDescription("Double", SqlDbType.Float, null);

    private SqlDataSampleTableSetDescription(string valueTypeName, SqlDbType valueType, long? valueMaxLength)
    {
        ValidationHelper.IsNotNullOrWhiteSpace(valueTypeName, nameof(valueTypeName));

        this.ValueTypeName = valueTypeName;
        this.ValueType = valueType;
        this.ValueMaxLength = valueMaxLength;

        // This must follow the ValueTypeName assignment, because the description's constructor
        // reads it to build names such as TimeSeriesDataSampleBinary. DataSamples itself is still
        // null while that constructor runs.
        this.DataSamples = new SqlDataSampleTableDescription(this);
    }

    public static SqlDataSampleTableSetDescription Binary => binary;

    public static SqlDataSampleTableSetDescription Double => @double;

    public SqlDataSampleTableDescription DataSamples { get; }

    public string ValueTypeName { get; }

    public SqlDbType ValueType { get; }

    public long? ValueMaxLength { get; }
}
