/*
 * Wraps a stored-procedure call that deletes the per-status records of one instance within a time
 * range, passing a new update time along. Build creates the command on the given connection, names
 * it with the table's DeleteDataSampleRecordStoredProcedureName and adds its parameters. The
 * wrapper then owns the command, runs it through ExecuteAsync and releases it in Dispose, after
 * which ExecuteAsync throws ObjectDisposedException.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s.Diagnostics;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represents an SQL command that deletes data samples status records.
/// </summary>
/// <remarks>This class cannot be inherited.</remarks>
internal sealed class SqlDeleteDataSamplesStatusRecordsCommand : IDisposable
{
    private const string InstanceIdParameterName = "@instanceId";
    private const string StartTimeParameterName = "@startTime";
    private const string EndTimeParameterName = "@endTime";
    private const string StatusParameterName = "@status";
    private const string NewUpdatedTimeParameterName = "@newUpdatedTime";
    private const string ForecastTimeParameterName = "@forecastTime";

    private DbCommand command;

    private SqlDeleteDataSamplesStatusRecordsCommand(DbCommand command)
    {
        ValidationHelper.IsNotNull(command, nameof(command));

        this.command = command;
    }

    public static SqlDeleteDataSamplesStatusRecordsCommand Build(DbConnection connection, SqlDataSampleTableDescription table, int instanceId, DataSamplesStatusRecordsDeletionCriteria criteria, DateTime newUpdatedTime, DateTime? forecastTime = null)
    {
        ValidationHelper.IsNotNull(connection, nameof(connection));
        ValidationHelper.IsValidId(instanceId, nameof(instanceId));
        ValidationHelper.IsNotNull(criteria, nameof(criteria));
        // newUpdatedTime must be UTC, which matches the read side, where stored times are marked
        // UTC without conversion.
        ValidationHelper.IsUtcDateTime(newUpdatedTime, nameof(newUpdatedTime));

        // Build does not open the connection; it has to be open before ExecuteAsync runs.
        DbCommand command = connection.CreateCommand();
        command.Connection = connection;
        command.CommandText = table.DeleteDataSampleRecordStoredProcedureName;
        command.CommandType = CommandType.StoredProcedure;

        DbParameter parameter = command.CreateParameter();
        parameter.DbType = DbType.Int32;
        parameter.ParameterName = InstanceIdParameterName;
        parameter.Value = instanceId;
        command.Parameters.Add(parameter);

        // forecastTime is sent only when it has a value; otherwise the parameter is left out of
        // the call.
        if(forecastTime.HasValue)
        {
            parameter = command.CreateParameter();
            parameter.DbType = DbType.DateTime2;
            parameter.ParameterName = ForecastTimeParameterName;
            parameter.Value = forecastTime.Value;
            command.Parameters.Add(parameter);
        }

        parameter = command.CreateParameter();
        parameter.DbType = DbType.DateTime2;
        parameter.ParameterName = StartTimeParameterName;
        parameter.Value = criteria.IntervalTime.Start;
        command.Parameters.Add(parameter);

        parameter = command.CreateParameter();
        parameter.DbType = DbType.DateTime2;
        parameter.ParameterName = EndTimeParameterName;
        parameter.Value = criteria.IntervalTime.End;
        command.Parameters.Add(parameter);

        parameter = command.CreateParameter();
        parameter.DbType = DbType.Int32;
        parameter.ParameterName = StatusParameterName;
        // The status is sent as its priority number, the same value that
        // DataSampleStatus.FromPriority turns back into a status when rows are read.
        parameter.Value = criteria.Status.Priority;
        command.Parameters.Add(parameter);

        parameter = command.CreateParameter();
        parameter.DbType = DbType.DateTime2;
        parameter.ParameterName = NewUpdatedTimeParameterName;
        parameter.Value = newUpdatedTime;
        command.Parameters.Add(parameter);

        return new SqlDeleteDataSamplesStatusRecordsCommand(command);
    }

    /// <summary>
    /// Returns the ExecuteNonQueryAsync task as it is; the affected-row count is not passed on to
    /// the caller.
    /// </summary>
    public Task ExecuteAsync(CancellationToken cancellationToken)
    {
        this.CheckObjectState();

        return this.command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Clearing the field marks the wrapper as disposed, since CheckObjectState tests the same
    /// field.
    /// </summary>
    public void Dispose()
    {
        if (this.command != null)
        {
            this.command.Dispose();
            this.command = null;
        }
    }

    private void CheckObjectState()
    {
        if (this.command == null)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
