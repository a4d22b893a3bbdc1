using FendaVia.Em2s.TimeSeries.DataSamples;
using System.Data.Common;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Represent a save data samples command.
/// Because command creation is expensive, required command is initialized once and items are replaced on each Save call.
/// </summary>
internal sealed class SqlSaveDataSamplesCommand : IDisposable
{
    /// <summary>
    /// Query used to read saved data samples.
    /// </summary>
    private static readonly IntervalTimeSeriesQuery savedDataSamplesQuery = new(DateTimeHelper.UtcMinValueInSeconds, DateTimeHelper.UtcMaxValueInSeconds)
    {
        IncludeTags = true,
        IncludeRecordByStatus = true
    };

    private readonly SqlDataSampleTableDescription table;
    private DbCommand? command;

    /// <summary>
    /// Initializes SqlSaveDataSamplesCommand instance.
    /// </summary>
    /// <param name="command">A database command.</param>
    /// <param name="table">A database table used to save data samples.</param>
    public SqlSaveDataSamplesCommand(DbCommand command, SqlDataSampleTableDescription table)
    {
        ValidationHelper.IsNotNull(command, nameof(command));
        ValidationHelper.IsNotNull(table, nameof(table));
        this.command = command;
        this.table = table;
    }

    /// <summary>
    /// Gets or sets database transaction.
    /// </summary>
    public DbTransaction? Transaction
    {
        get
        {
            CheckObjectState();
            return command!.Transaction;
        }
        set
        {
            CheckObjectState();
            command!.Transaction = value;
            // Assigning null detaches the command from its transaction and keeps its connection.
            if (value != null)
            {
                command.Connection = value.Connection;
                // The command timeout is set from the connection timeout each time a transaction
                // is assigned.
                command.CommandTimeout = value.Connection!.ConnectionTimeout;
            }
        }
    }

    /// <summary>
    /// Executes the command.
    /// </summary>
    /// <typeparam name="TValue">Data sample value type.</typeparam>
    /// <param name="dataSamples">Data samples to save.</param>
    /// <param name="valueConverter">A data sample value converter.</param>
    /// <param name="cancellationToken">Token managing asynchronous database access cancellation.</param>
    public async Task<IList<DataSample<TValue>>> ExecuteAsync<TValue>(IEnumerable<DataSample<TValue>> dataSamples, IDataSampleValueConverter<TValue> valueConverter, CancellationToken cancellationToken)
    {
        CheckObjectState();
        // Index 1 is the data samples parameter, because the builder adds the instance id first
        // and the data samples second; changing that order breaks this lookup.
        DbParameter dataSamplesParameter = command!.Parameters[1];
        // The parameter value is the list the builder created, so records from earlier calls are
        // reused instead of allocated again.
        List<Microsoft.Data.SqlClient.Server.SqlDataRecord> records = (List<Microsoft.Data.SqlClient.Server.SqlDataRecord>)dataSamplesParameter.Value!;
        int count = 0;
        foreach (DataSample<TValue> item in dataSamples)
        {
            // The list only grows when this batch is longer than every earlier one; otherwise an
            // existing record is overwritten in place.
            if (records.Count == count)
            {
                records.Add(table.AddStoredProcedure.ToRecord(item, valueConverter));
            }
            else
            {
                table.AddStoredProcedure.ToRecord(records[count], item, valueConverter);
            }

            count++;
        }

        // Drops records left over from a longer earlier batch. For example, 5 cached records and 3
        // samples removes 2. An empty input clears the list.
        records.RemoveRange(count, records.Count - count);
        // The list is assigned back so the parameter carries this batch's records.
        dataSamplesParameter.Value = records;

        List<DataSample<TValue>> savedDataSamples = new(records.Count);
        using (DbDataReader reader = await this.command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // No rows, as when saved samples are not returned, gives an empty list.
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                SqlDataSampleReaderResult<TValue> readerResult;
                do
                {
                    // The wide query makes the reader expect tag and status columns for every
                    // returned row.
                    readerResult = await this.table.ReadDataSampleAsync(reader, valueConverter, savedDataSamplesQuery, cancellationToken).ConfigureAwait(false);
                    savedDataSamples.Add(readerResult.DataSample);
                }
                while (readerResult.HasMoreRows);
            }
        }

        return savedDataSamples;
    }

    /// <summary>
    /// Releases ressource attached to command.
    /// </summary>
    public void Dispose()
    {
        // A second Dispose call does nothing, and any later member call throws
        // ObjectDisposedException.
        if (command != null)
        {
            command.Dispose();
            command = null;
        }
    }

    /// <summary>
    /// Check object current state.
    /// </summary>
    private void CheckObjectState()
    {
        if (command == null)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
