/*
 * Groups the SQL table descriptions for forecasts of one value type: the forecast data samples,
 * the forecast table and the observed data samples of the same value type. It also holds the SQL
 * type and maximum length used for values. Only the two static instances, binary and double,
 * exist, because the constructor is private.
 */
namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql;

using System;
using System.Data;
using Microsoft.Data.SqlClient.Server;
using FendaVia.Em2s.TimeSeries.Sql;

internal sealed class SqlForecastDataSampleTableSetDescription : ISqlDataSampleTableSetDescription
{
    /// <summary>
    /// Binary values are stored as varbinary of maximum length and are paired with the observed
    /// binary data sample table.
    /// </summary>
    private static readonly SqlForecastDataSampleTableSetDescription binary = new(
        "Binary", SqlDbType.VarBinary, SqlMetaData.Max, SqlDataSampleTableSetDescription.Binary.DataSamples);

    /// <summary>
    /// Double values map to float, which takes no length, so the maximum length is null.
    /// </summary>
    private static readonly SqlForecastDataSampleTableSetDescription @double = new(
        "Double", SqlDbType.Float, null, SqlDataSampleTableSetDescription.Double.DataSamples);

    private readonly SqlTimeSeriesForecastTableDescription forecasts;
    private readonly SqlDataSampleTableDescription observedDataSamples;

    private SqlForecastDataSampleTableSetDescription(
        string valueTypeName,
        SqlDbType valueType,
        long? valueMaxLength,
        SqlDataSampleTableDescription observedDataSamples)
    {
        ValidationHelper.IsNotNullOrWhiteSpace(valueTypeName, nameof(valueTypeName));
        ValidationHelper.IsNotNull(observedDataSamples, nameof(observedDataSamples));

        this.ValueTypeName = valueTypeName;
        this.ValueType = valueType;
        this.ValueMaxLength = valueMaxLength;
        // The value type fields are assigned before the child table descriptions that receive this
        // instance are created.
        this.DataSamples = new SqlForecastDataSampleTableDescription(this);
        this.forecasts = new SqlTimeSeriesForecastTableDescription(this);
        this.observedDataSamples = observedDataSamples;
    }

    public static SqlForecastDataSampleTableSetDescription Binary => binary;

    public static SqlForecastDataSampleTableSetDescription Double => @double;

    public SqlForecastDataSampleTableDescription DataSamples { get; }

    public SqlDataSampleTableDescription ObservedDataSamples => this.observedDataSamples;

    public SqlTimeSeriesForecastTableDescription Forecasts => this.forecasts;

    public string ValueTypeName { get; }

    public SqlDbType ValueType { get; }

    public long? ValueMaxLength { get; }

    /// <summary>
    /// The interface exposes the forecast sample table as its base type, while the public property
    /// keeps the derived type that carries ForecastIdColumn.
    /// </summary>
    SqlDataSampleTableDescription ISqlDataSampleTableSetDescription.DataSamples => this.DataSamples;
}
