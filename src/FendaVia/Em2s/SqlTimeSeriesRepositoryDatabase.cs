/*
 * Validates the provider, connection string and component, then hands the database version check
 * to SqlDatabase under a fixed application name.
 */
namespace FendaVia.Em2s;

using System.Data.Common;
using FendaVia.Em2s.Data.Sql;

internal static class SqlTimeSeriesRepositoryDatabase
{
    /// <summary>
    /// Passed to the shared version check to identify this time series repository.
    /// </summary>
    private const string SqlTimeSeriesRepositoryApplicationName = "Em2sSqlTimeSeriesRepository";

    public static void CheckRequiredDatabaseVersion(DbProviderFactory provider, string connectionString, object component)
    {
        ValidationHelper.IsNotNull(provider, nameof(provider));
        ValidationHelper.IsNotNullOrWhiteSpace(connectionString, nameof(connectionString));
        ValidationHelper.IsNotNull(component, nameof(component));

        SqlDatabase.CheckRequiredDatabaseVersion(provider, connectionString, component, SqlTimeSeriesRepositoryApplicationName);
    }
}
