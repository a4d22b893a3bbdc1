using System.Data;
using System.Data.Common;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represent a command builder for save data samples command.
/// </summary>
internal static class SqlSaveDataSamplesCommandBuilder
{
    /// <summary>
    /// SQL data sample parameter name.
    /// </summary>
    private const string DataSamplesParameter = "@dataSamples";

    /// <summary>
    /// SQL instance id parameter name.
    /// </summary>
    private const string InstanceIdParameter = "@instanceId";

    /// <summary>
    /// SQL forecast time parameter name.
    /// </summary>
    private const string ForecastTimeParameter = "@forecastTime";

    /// <summary>
    /// SQL do not return saved samples parameter name.
    /// </summary>
    private const string DoNotReturnSavedSamplesParameter = "@doNotReturnSavedSamplesParameter";

    /// <summary>
    /// Initializes an instance of SqlSaveDataSamplesCommand.
    /// </summary>
    /// <param name="provider">Database provider instance.</param>
    /// <param name="table">Database table used to save data samples.</param>
    /// <param name="instanceId">Instance unique identifier.</param>
    /// <param name="forecastTime">An optional forecast time.</param>
    /// <param name="doNotReturnSavedSamples">Define if saved samples must not be returned after saving operation.</param>
    public static SqlSaveDataSamplesCommand Build(DbProviderFactory provider, SqlDataSampleTableDescription table, int instanceId, DateTime? forecastTime = null, bool doNotReturnSavedSamples = false)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNull(table, nameof(table));
        // A forecast time must be UTC with no milliseconds; a null value passes these checks.
        ValidationHelper.IsUtcDateTime(forecastTime, nameof(forecastTime));
        ValidationHelper.HasNoMillisecond(forecastTime, nameof(forecastTime));

        // Create command element.
        DbCommand command = provider.CreateCommand()!;
        command.CommandText = table.AddStoredProcedure.Name;
        command.CommandType = CommandType.StoredProcedure;

        // Add instance id parameter.
        DbParameter instanceIdParameter = command.CreateParameter()!;
        instanceIdParameter.DbType = DbType.Int32;
        instanceIdParameter.ParameterName = InstanceIdParameter;
        instanceIdParameter.Value = instanceId;
        command.Parameters.Add(instanceIdParameter);

        // Data samples parameter.
        DbParameter dataSamplesParameter = command.CreateParameter()!;
        ((Microsoft.Data.SqlClient.SqlParameter)dataSamplesParameter).SqlDbType = SqlDbType.Structured;
        dataSamplesParameter.ParameterName = DataSamplesParameter;
        // This list is reused and refilled by every save on the returned command.
        dataSamplesParameter.Value = new List<Microsoft.Data.SqlClient.Server.SqlDataRecord>();
        command.Parameters.Add(dataSamplesParameter);

        // Add do not return DataSample parameter.
        DbParameter doNotReturnSavedSamplesParameter = command.CreateParameter()!;
        doNotReturnSavedSamplesParameter.DbType = DbType.Boolean;
        doNotReturnSavedSamplesParameter.ParameterName = DoNotReturnSavedSamplesParameter;
        doNotReturnSavedSamplesParameter.Value = doNotReturnSavedSamples;
        command.Parameters.Add(doNotReturnSavedSamplesParameter);

        // Add forecast time parameter.
        if (forecastTime.HasValue)
        {
            DbParameter forecastTimeParameter = command.CreateParameter()!;
            forecastTimeParameter.DbType = DbType.DateTime2;
            forecastTimeParameter.ParameterName = ForecastTimeParameter;
            forecastTimeParameter.Value = forecastTime;
            command.Parameters.Add(forecastTimeParameter);
        }

        return new SqlSaveDataSamplesCommand(command, table);
    }
}
