/*
 * Tests the SQL container repository. SaveAsync inserts when the id is null and renames when it is
 * set, and FindAsync filters by name or returns all containers in id order. The constructor
 * rejects a blank connection string or a database whose version row does not match. The version
 * test changes a row that the other tests rely on, so it restores that row in a finally block.
 */
namespace FendaVia.Em2s.TimeSeries.Sql.Tests;

using Microsoft.Data.SqlClient;
using Xunit;

[Collection(DatabaseCollection.Name)]
public sealed class DataContainerRepositoryTests(DatabaseFixture database)
{
    [Fact]
    public async Task SaveAsync_InsertsThenRenamesAContainer()
    {
        var repository = new SqlTimeSeriesDataContainerRepository(database.Options<SqlTimeSeriesDataContainerRepositoryOptions>());

        // A null id inserts and returns the new id. Passing that id back renames the same row and
        // returns the id unchanged.
        int id = await repository.SaveAsync(new Container(null, "plant-a"));
        int renamed = await repository.SaveAsync(new Container(id, "plant-b"));

        Assert.Equal(id, renamed);
        // The name is read straight from the table rather than through FindAsync.
        Assert.Equal("plant-b", await database.QueryPostgresAsync($"SELECT name FROM timeseriesdatacontainer WHERE id = {id}"));
    }

    [Fact]
    public async Task SaveAsync_OfAnUnknownId_ThrowsNotFound()
    {
        var repository = new SqlTimeSeriesDataContainerRepository(database.Options<SqlTimeSeriesDataContainerRepositoryOptions>());

        // An id with no row makes SaveAsync throw instead of inserting. The message carries the
        // id.
        var exception = await Assert.ThrowsAsync<TimeSeriesDataContainerNotFoundException>(() => repository.SaveAsync(new Container(987654, "none")));

        Assert.Equal("No time series data container with the identity 987654 has been found.", exception.Message);
    }

    [Fact]
    public async Task FindAsync_ByNameAndAllOrderedById()
    {
        var repository = new SqlTimeSeriesDataContainerRepository(database.Options<SqlTimeSeriesDataContainerRepositoryOptions>());
        int first = await repository.SaveAsync(new Container(null, "find-first"));
        int second = await repository.SaveAsync(new Container(null, "find-second"));

        IReadOnlyList<ITimeSeriesDataContainerInfo> byName = await repository.FindAsync(new TimeSeriesDataContainerCriteria { Name = "find-second" });
        IReadOnlyList<ITimeSeriesDataContainerInfo> all = await repository.FindAsync(new TimeSeriesDataContainerCriteria());

        Assert.Equal(second, Assert.Single(byName).Id);
        // The ids as returned must equal their sorted order, so FindAsync orders by id ascending.
        Assert.Equal(all.Select(c => c.Id).Order(), all.Select(c => c.Id));
        Assert.Contains(all, c => c.Id == first && c.Name == "find-first");
    }

    [Fact]
    public void Construction_WithoutConnectionString_Throws()
    {
        // A connection string of only a space counts as unset, and the constructor throws on it.
        var exception = Assert.Throws<InvalidOperationException>(() => new SqlTimeSeriesDataContainerRepository(
            Microsoft.Extensions.Options.Options.Create(new SqlTimeSeriesDataContainerRepositoryOptions { ConnectionString = " " })));

        Assert.Equal("No connection string has been set in the options of SqlTimeSeriesDataContainerRepository.", exception.Message);
    }

    [Fact]
    public async Task Construction_AgainstAWrongDatabaseVersion_Throws()
    {
        var options = database.Options<SqlTimeSeriesDataContainerRepositoryOptions>();
        await using var connection = new SqlConnection(database.ConnectionString);
        await connection.OpenAsync();
        // Sets the version row to 0.9. The constructor reads it, fails, and names that version in
        // its message.
        await using var command = new SqlCommand("UPDATE [DatabaseVersion] SET [Version] = N'0.9'", connection);
        await command.ExecuteNonQueryAsync();
        try
        {
            var exception = Assert.Throws<InvalidOperationException>(() => new SqlTimeSeriesDataContainerRepository(options));
            Assert.Contains("0.9", exception.Message);
        }
        finally
        {
            // Puts the version row back to 1.0 even when an assertion fails, because the other
            // tests of this collection share the database and construct repositories against it.
            command.CommandText = "UPDATE [DatabaseVersion] SET [Version] = N'1.0'";
            await command.ExecuteNonQueryAsync();
        }
    }

    private sealed record Container(int? Id, string Name) : ITimeSeriesDataContainerInfo;
}
