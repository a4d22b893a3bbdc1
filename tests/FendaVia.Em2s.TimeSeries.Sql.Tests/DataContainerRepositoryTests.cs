namespace FendaVia.Em2s.TimeSeries.Sql.Tests;

using Xunit;

[Collection(DatabaseCollection.Name)]
public sealed class DataContainerRepositoryTests(DatabaseFixture database)
{
    [Fact]
    public async Task SaveAsync_InsertsThenRenamesAContainer()
    {
        var repository = new SqlTimeSeriesDataContainerRepository(database.Options<SqlTimeSeriesDataContainerRepositoryOptions>());

        int id = await repository.SaveAsync(new Container(null, "plant-a"));
        int renamed = await repository.SaveAsync(new Container(id, "plant-b"));

        Assert.Equal(id, renamed);
        Assert.Equal("plant-b", await database.QueryPostgresAsync($"SELECT name FROM timeseriesdatacontainer WHERE id = {id}"));
    }

    private sealed record Container(int? Id, string Name) : ITimeSeriesDataContainerInfo;
}
