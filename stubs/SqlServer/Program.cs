// Stand-in for SQL Server: starts the TDS listener on a loopback port and hands the work on to
// PostgreSQL. Usage: dotnet run --project stubs/SqlServer -- <port> "<Npgsql connection string>"
using SqlServerStandIn;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SqlServer <port> \"<Npgsql connection string>\"");
    return 2;
}

await using var listener = new TdsListener(port, args[1]);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{listener.Port}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
