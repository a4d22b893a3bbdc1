/*
 * Exercises the SQL comment repository against the shared test database. Each test makes its own
 * container and series, creates comments linked to sample times through CreateAsync, then checks
 * FindAsync, UpdateAsync or DeleteAsync by reading the comments back or by counting link rows
 * directly. FindAsync returns one entry per linked time, each holding the comments at that time,
 * so a comment linked to two times appears under both. The private Creation and Comment records
 * supply the caller's data with fixed author and stamp values that the assertions compare against.
 */
namespace FendaVia.Em2s.TimeSeries.Sql.Tests;

using Xunit;
using static TestData;

[Collection(DatabaseCollection.Name)]
public sealed class CommentRepositoryTests(DatabaseFixture database)
{
    /// <summary>
    /// Each test builds a fresh repository from the fixture's options, so no test relies on state
    /// held by another repository instance.
    /// </summary>
    private SqlDataSamplesCommentRepository NewRepository() => new(database.Options<SqlDataSamplesCommentRepositoryOptions>());

    [Fact]
    public async Task CreateAsync_LinksTheCommentToEachTime()
    {
        SqlDataSamplesCommentRepository repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<double>.New();

        // The comment is linked to minutes 1 and 2, so the count below expects one link row per
        // time: 2.
        int id = await repository.CreateAsync(container, series, new Creation("note", "pump restarted", [At(1), At(2)]));

        Assert.True(id > 0);
        // Counts link rows straight from the table, so this check does not depend on how FindAsync
        // groups rows.
        Assert.Equal(2L, await database.QueryPostgresAsync($"SELECT count(*) FROM timeseriesinstancedatasamplecomment WHERE commentid = {id}"));
    }

    [Fact]
    public async Task CreateAsync_WithoutTime_Throws()
    {
        SqlDataSamplesCommentRepository repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);

        // CreateAsync rejects an empty time list with this exception and writes no comment.
        var exception = await Assert.ThrowsAsync<NoDataSampleToLinkForCommentException>(() => repository.CreateAsync(container, Series<double>.New(), new Creation("note", "none", [])));

        Assert.Equal("A comment must be linked to at least one data sample time.", exception.Message);
    }

    [Fact]
    public async Task FindAsync_ByIdByIntervalAndAll_GroupsByTime()
    {
        SqlDataSamplesCommentRepository repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<double>.New();
        // first is linked to minutes 1 and 2, and second to minutes 2 and 5, so minute 2 carries
        // both comments.
        int first = await repository.CreateAsync(container, series, new Creation("note", "first", [At(1), At(2)]));
        int second = await repository.CreateAsync(container, series, new Creation("alarm", "second", [At(2), At(5)]));

        // By id, only the times of second come back: minutes 2 and 5.
        IReadOnlyCollection<IDataSamplesCommentTimePersistence> byId = await repository.FindAsync(container, series, new DataSamplesCommentCriteria { Id = second });
        // The interval 2..4 includes its start, so minute 2 matches. Minutes 1 and 5 lie outside
        // and no comment sits at 3 or 4, which is why exactly one entry is expected.
        IReadOnlyCollection<IDataSamplesCommentTimePersistence> byInterval = await repository.FindAsync(container, series, new DataSamplesCommentCriteria { IntervalTime = new IntervalTime(At(2), At(4)) });
        // Empty criteria read every comment time of the series: minutes 1, 2 and 5, so three
        // entries.
        IReadOnlyCollection<IDataSamplesCommentTimePersistence> all = await repository.FindAsync(container, series, new DataSamplesCommentCriteria());

        Assert.Equal([At(2), At(5)], byId.Select(t => t.Time).Order());
        IDataSamplesCommentTimePersistence atTwo = Assert.Single(byInterval);
        Assert.Equal([first, second], atTwo.Comments.Select(c => c.Id).Order());
        Assert.Equal(3, all.Count);
        IDataSamplesCommentPersistence firstAtOne = all.Single(t => t.Time == At(1)).Comments.Single();
        // Assert.Same shows that the repository builds one object per comment and shares it across
        // every time that comment is linked to.
        Assert.Same(firstAtOne, all.Single(t => t.Time == At(2)).Comments.Single(c => c.Id == first));
        // These creation values come from the Creation record: "author" at minute 100.
        Assert.Equal(("note", "first", "author", At(100)), (firstAtOne.Type, firstAtOne.Message, firstAtOne.CreatedBy, firstAtOne.CreatedDateTime));
    }

    [Fact]
    public async Task UpdateAsync_ChangesMessageTypeAndUpdateStamp()
    {
        SqlDataSamplesCommentRepository repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<double>.New();
        int id = await repository.CreateAsync(container, series, new Creation("note", "draft", [At(1)]));

        // The Comment record carries CreatedBy "ignored" and minute 0. The assertions below show
        // that UpdateAsync writes only the type, the message and the update stamp.
        await repository.UpdateAsync(new Comment(id, "alarm", "final", "editor", At(200)));

        IDataSamplesCommentPersistence comment = (await repository.FindAsync(container, series, new DataSamplesCommentCriteria { Id = id })).Single().Comments.Single();
        Assert.Equal(("alarm", "final", "editor", At(200)), (comment.Type, comment.Message, comment.UpdatedBy, comment.UpdatedDateTime));
        // The creation stamp keeps the values written by CreateAsync.
        Assert.Equal(("author", At(100)), (comment.CreatedBy, comment.CreatedDateTime));
    }

    [Fact]
    public async Task UpdateAsync_OfALocalTime_StoresItsUtcInstant()
    {
        SqlDataSamplesCommentRepository repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<double>.New();
        int id = await repository.CreateAsync(container, series, new Creation("note", "draft", [At(1)]));
        // The current TZ value is kept so the finally block can restore it for the rest of the
        // run.
        string? zone = Environment.GetEnvironmentVariable("TZ");
        // In IANA naming the sign is inverted, so Etc/GMT-2 is two hours ahead of UTC and a local
        // clock reading differs from its UTC instant.
        Environment.SetEnvironmentVariable("TZ", "Etc/GMT-2");
        // TimeZoneInfo caches the local zone, and clearing the cache makes ToLocalTime below use
        // the zone just set.
        TimeZoneInfo.ClearCachedData();
        try
        {
            // ToLocalTime runs inside the try, under the changed zone. The repository therefore
            // receives a Local-kind value whose clock reading is two hours past UTC minute 200.
            await repository.UpdateAsync(new Comment(id, "alarm", "final", "editor", At(200).ToLocalTime()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            // Clearing again drops the cached test zone once TZ is restored.
            TimeZoneInfo.ClearCachedData();
        }

        IDataSamplesCommentPersistence comment = (await repository.FindAsync(container, series, new DataSamplesCommentCriteria { Id = id })).Single().Comments.Single();
        // The stamp reads back as UTC minute 200, so the repository stores a local time as its UTC
        // instant.
        Assert.Equal(At(200), comment.UpdatedDateTime);
    }

    [Fact]
    public async Task UpdateAsync_OfAnUnknownId_Throws()
    {
        // The test creates no comment, so nothing has this id and UpdateAsync throws. The message
        // carries the id.
        var exception = await Assert.ThrowsAsync<DataSamplesCommentNotFoundException>(() => this.NewRepository().UpdateAsync(new Comment(876543, "t", "m", "u", At(0))));

        Assert.Equal("No data samples comment with the identity 876543 has been found.", exception.Message);
    }

    [Fact]
    public async Task DeleteAsync_RemovesTheLinksAtTheGivenTimesOnly()
    {
        SqlDataSamplesCommentRepository repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<double>.New();
        int id = await repository.CreateAsync(container, series, new Creation("note", "spread", [At(1), At(2), At(3)]));

        // Only the links at minutes 1 and 3 are removed. Minute 2 is not named, so its link
        // remains.
        await repository.DeleteAsync(container, series, new DataSamplesCommentDeletion(id, [At(1), At(3)]));

        Assert.Equal([At(2)], (await repository.FindAsync(container, series, new DataSamplesCommentCriteria { Id = id })).Select(t => t.Time));
    }

    /// <summary>
    /// Both the created and the updated stamps are fixed at "author" and minute 100, the values the
    /// FindAsync and UpdateAsync tests compare against.
    /// </summary>
    private sealed record Creation(string Type, string Message, IReadOnlyCollection<DateTime> Times) : IDataSamplesCommentCreationPersistence
    {
        public string CreatedBy => "author";

        public DateTime CreatedDateTime => At(100);

        public string UpdatedBy => "author";

        public DateTime UpdatedDateTime => At(100);
    }

    /// <summary>
    /// The created fields differ from those written at creation, so the update test can show that
    /// UpdateAsync does not store them.
    /// </summary>
    private sealed record Comment(int Id, string Type, string Message, string UpdatedBy, DateTime UpdatedDateTime) : IDataSamplesCommentPersistence
    {
        public string CreatedBy => "ignored";

        public DateTime CreatedDateTime => At(0);
    }
}
