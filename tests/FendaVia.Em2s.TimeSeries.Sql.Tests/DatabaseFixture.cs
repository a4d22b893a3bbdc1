namespace FendaVia.Em2s.TimeSeries.Sql.Tests;

using FendaVia.Em2s.Diagnostics.Metrics;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.FeatureManagement;
using Npgsql;
using SqlServerStandIn;
using Xunit;

/// <summary>
/// A fresh PostgreSQL database behind the SQL Server stand-in, with the schema applied through
/// SqlClient, shared by the tests of the collection.
/// </summary>
public sealed class DatabaseFixture : IAsyncLifetime
{
    private readonly string databaseName = "em2s_" + Guid.NewGuid().ToString("N");
    private TdsListener? listener;

    /// <summary>Gets the PostgreSQL server the tests use; EM2S_POSTGRES overrides it.</summary>
    public static string PostgresServer =>
        Environment.GetEnvironmentVariable("EM2S_POSTGRES") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";

    /// <summary>Gets the SqlClient connection string of the stand-in.</summary>
    public string ConnectionString { get; private set; } = string.Empty;

    /// <summary>Gets the connection string of the PostgreSQL database behind the stand-in.</summary>
    public string PostgresConnectionString => PostgresServer + ";Database=" + this.databaseName;

    public async Task InitializeAsync()
    {
        await using (var admin = new NpgsqlConnection(PostgresServer + ";Database=postgres"))
        {
            await admin.OpenAsync();
            await using var create = new NpgsqlCommand($"CREATE DATABASE {this.databaseName}", admin);
            await create.ExecuteNonQueryAsync();
        }

        this.listener = new TdsListener(0, this.PostgresConnectionString);
        this.listener.Start();
        this.ConnectionString = $"Data Source=127.0.0.1,{this.listener.Port};Initial Catalog=Em2s;User ID=em2s;Password=em2s;Encrypt=False";

        string schema = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "SqlTimeSeriesDatabase.sql"));
        await using var connection = new SqlConnection(this.ConnectionString);
        await connection.OpenAsync();
        foreach (string batch in schema.Split("\nGO", StringSplitOptions.RemoveEmptyEntries).Where(b => b.Trim().Length > 0))
        {
            await using var command = new SqlCommand(batch, connection);
            await command.ExecuteNonQueryAsync();
        }
    }

    public async Task DisposeAsync()
    {
        SqlConnection.ClearAllPools();
        NpgsqlConnection.ClearAllPools();
        if (this.listener is not null)
        {
            await this.listener.DisposeAsync();
        }
    }

    /// <summary>Builds the application that a user's program hands to the repositories.</summary>
    public static ISiteApplicationInstance CreateApplication(bool disableChangesetOnSave = false)
    {
        IConfiguration configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["FeatureManagement:DisableTimeSeriesDataSampleChangesetOnSave"] = disableChangesetOnSave.ToString(),
            })
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        services.AddFeatureManagement();
        services.AddSingleton<SqlTimeSeriesPerformanceInstrumentation>();
        return new ServiceProviderApplication(services.BuildServiceProvider());
    }

    /// <summary>Gets options of type <typeparamref name="TOptions"/> holding the stand-in's connection string.</summary>
    public IOptions<TOptions> Options<TOptions>(Action<TOptions>? configure = null)
        where TOptions : class, new()
    {
        var options = new TOptions();
        typeof(TOptions).GetProperty("ConnectionString")!.SetValue(options, this.ConnectionString);
        configure?.Invoke(options);
        return Microsoft.Extensions.Options.Options.Create(options);
    }

    /// <summary>Runs a query straight on PostgreSQL and returns its first value.</summary>
    public async Task<object?> QueryPostgresAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(this.PostgresConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }

    private sealed class ServiceProviderApplication(IServiceProvider services) : ISiteApplicationInstance
    {
        public T GetService<T>() => services.GetRequiredService<T>();
    }
}

/// <summary>
/// The tests that share one database.
/// </summary>
[CollectionDefinition(Name)]
public sealed class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
    public const string Name = "Database";
}
