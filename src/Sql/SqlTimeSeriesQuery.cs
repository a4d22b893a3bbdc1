/*
 * Wraps a DbCommand with the table description it queries, giving access to the command's
 * connection and an asynchronous reader. Dispose releases the command and sets the field to null,
 * and every member except Dispose calls CheckObjectState first, so any use after disposal throws
 * ObjectDisposedException. Setting Connection also copies that connection's ConnectionTimeout into
 * the command's CommandTimeout.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using System.Threading;

namespace FendaVia.Em2s.TimeSeries.Sql;

internal sealed class SqlTimeSeriesQuery : IDisposable
{
    private readonly SqlDataSampleTableDescriptionBase table;
    private DbCommand command;

    public SqlTimeSeriesQuery(DbCommand command, SqlDataSampleTableDescriptionBase table)
    {
        ValidationHelper.IsNotNull(command, nameof(command));
        ValidationHelper.IsNotNull(table, nameof(table));

        this.command = command;
        this.table = table;
    }

    public SqlDataSampleTableDescriptionBase Table
    {
        get
        {
            CheckObjectState();
            return table;
        }
    }

    public DbConnection Connection
    {
        get
        {
            CheckObjectState();
            return command.Connection;
        }

        set
        {
            CheckObjectState();

            command.Connection = value;
            // The command timeout follows whatever connection is assigned, so it changes each time
            // a new connection is set.
            command.CommandTimeout = value.ConnectionTimeout;
        }
    }

    public Task<DbDataReader> ExecuteReaderAsync(CancellationToken cancellationToken)
    {
        CheckObjectState();
        return command.ExecuteReaderAsync(cancellationToken);
    }

    public void Dispose()
    {
        if (command != null)
        {
            command.Dispose();
            // Clearing the field makes a second Dispose call do nothing and marks the object as
            // disposed for CheckObjectState.
            command = null;
        }
    }

    private void CheckObjectState()
    {
        if (command == null)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
