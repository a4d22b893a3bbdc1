namespace FendaVia.Em2s.Data.Sql;

using System.Data;
using System.Data.Common;

/// <summary>
/// Checks the schema version that a database declares for an application.
/// </summary>
public static class SqlDatabase
{
    /// <summary>
    /// Reads the version of <paramref name="applicationName"/> from the DatabaseVersion table and
    /// throws <see cref="InvalidOperationException"/> when it is missing or is not the major and
    /// minor version of the assembly of <paramref name="component"/>.
    /// </summary>
    public static void CheckRequiredDatabaseVersion(DbProviderFactory provider, string connectionString, object component, string applicationName)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNullOrWhiteSpace(connectionString, nameof(connectionString));
        ValidationHelper.IsNotNull(component, nameof(component));
        ValidationHelper.IsNotNullOrWhiteSpace(applicationName, nameof(applicationName));

        Version assemblyVersion = component.GetType().Assembly.GetName().Version!;
        string requiredVersion = StringHelper.FormatInvariantCulture("{0}.{1}", assemblyVersion.Major, assemblyVersion.Minor);

        using var builder = new SqlCommandBuilder(provider);
        builder.WriteKeyword("SELECT");
        builder.WriteColumn("Version");
        builder.WriteKeyword("FROM");
        builder.WriteTable("DatabaseVersion");
        builder.WriteKeyword("WHERE");
        builder.WriteColumn("ApplicationName");
        builder.WriteOperator("=");
        builder.WriteParameter("applicationName", DbType.String, applicationName);

        using DbConnection connection = provider.CreateConnection()!;
        connection.ConnectionString = connectionString;
        using DbCommand command = builder.Build();
        command.Connection = connection;
        connection.Open();
        string? version = command.ExecuteScalar() as string;

        if (version != requiredVersion)
        {
            throw new InvalidOperationException(StringHelper.FormatCurrentCulture(
                "{0} needs version {1} of the database of {2}, and the database holds {3}.",
                component.GetType().Name,
                requiredVersion,
                applicationName,
                version ?? "none"));
        }
    }
}
