/*
 * Runs the same time series repository tests for each value type. The abstract class holds the
 * facts, and the double and binary subclasses build the repository and map numbers to values;
 * block sizes for saving and deletion default to 2, so small inputs span several blocks. Samples
 * saved through SaveDataSamplesAsync are read back with instant, interval, filter and snapshot
 * queries, and each series' first and last sample times are checked after saves and deletions.
 * Each time holds one record per status priority, and the record with the larger priority is the
 * current value; deleting a priority's records falls back to the next one. The double subclass
 * adds tests of concurrent and cancelled first calls and of refreshing instances.
 */
namespace FendaVia.Em2s.TimeSeries.Sql.Tests;

using FendaVia.Em2s.TimeSeries.DataSamples;
using Xunit;
using static TestData;

/// <summary>
/// The jobs of a time series repository, run for each value type.
/// </summary>
public abstract class TimeSeriesRepositoryTests<TValue>(DatabaseFixture database)
{
    /// <summary>
    /// Lets subclasses reach the primary constructor parameter.
    /// </summary>
    protected DatabaseFixture Database => database;

    /// <summary>
    /// disableChangeset goes to the application settings, and blockSize sets both the saving and
    /// the deletion block size. A non-null connectionString replaces the fixture's one.
    /// </summary>
    protected abstract ITimeSeriesRepository<TValue> NewRepository(bool disableChangeset = false, int blockSize = 2, string? connectionString = null);

    protected abstract TValue Value(int number);

    [Fact]
    public async Task SaveDataSamplesAsync_SavesSeveralSeriesInBlocksAndReturnsTheStoredSamples()
    {
        ITimeSeriesRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var first = Series<TValue>.New();
        var second = Series<TValue>.New();
        // Stores a priority 5 sample at minute 1, so the later priority 2 save at that minute has
        // to rank below it.
        await repository.SaveDataSamplesAsync(container, [new(first, [Sample(1, this.Value(10), status: 5)])]);

        // The first series sends four samples, which go out in two blocks of two. Minute 0's
        // second copy is updated one minute later, so it replaces the first.
        SavedDataSamplesResult<TValue> result = await repository.SaveDataSamplesAsync(container, [
            new(first, [Sample(0, this.Value(1)), Sample(0, this.Value(2), updatedMinute: 1), Sample(1, this.Value(3), status: 2), Sample(2, this.Value(4))]),
            new(second, [Sample(5, this.Value(7))]),
        ]);

        IReadOnlyList<SavedDataSample<TValue>> saved = result.TimeSeries[0].DataSamples;
        // The result has one entry per time, minutes 0, 1 and 2, and each entry pairs the sent
        // sample with the stored one.
        Assert.Equal([At(0), At(1), At(2)], saved.Select(s => s.DataSample.Time));
        Assert.Equal(this.Value(2), saved[0].SavedSample.Value);
        // At minute 1 the stored sample stays Value(10) with priority 5, because priority 2 ranks
        // below it. The sent Value(3) is kept as the priority 2 record.
        Assert.Equal(this.Value(10), saved[1].SavedSample.Value);
        Assert.Equal(5, saved[1].SavedSample.Status.Priority);
        Assert.Equal(this.Value(3), saved[1].SavedSample.RecordByStatus[DataSampleStatus.FromPriority(2)].Value);
        Assert.Equal(this.Value(7), Assert.Single(result.TimeSeries[1].DataSamples).SavedSample.Value);
        ITimeSeriesProperties properties = await repository.GetPropertiesAsync(container, first);
        // The save sets the series' first and last sample times to minutes 0 and 2.
        Assert.Equal(At(0), properties.FirstDataSampleTime);
        Assert.Equal(At(2), properties.LastDataSampleTime);
    }

    [Fact]
    public async Task SaveDataSamplesAsync_WithChangesetDisabled_PairsEachSampleWithItself()
    {
        ITimeSeriesRepository<TValue> repository = this.NewRepository(disableChangeset: true);
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        // Stores a priority 5 sample that outranks the priority 1 sample saved next.
        await repository.SaveDataSamplesAsync(container, [new(series, [Sample(0, this.Value(9), status: 5)])]);

        SavedDataSamplesResult<TValue> result = await repository.SaveDataSamplesAsync(container, [new(series, [Sample(0, this.Value(1), status: 1)])]);

        SavedDataSample<TValue> saved = Assert.Single(result.TimeSeries[0].DataSamples);
        // With changesets disabled, each sent sample is returned as its own saved sample, so the
        // priority 5 sample already stored is not reported.
        Assert.Same(saved.DataSample, saved.SavedSample);
    }

    [Fact]
    public async Task GetDataSamplesAsync_Instant_ReadsTheNearestSamplesWithTagsAndRecords()
    {
        ITimeSeriesRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        DataSampleBuilder<TValue> tagged = DataSample.Create(At(2), this.Value(2)).WithStatus(DataSampleStatus.FromPriority(1)).WithUpdatedTime(At(1000));
        // Tags keep their insertion order, and a tag may have no value, as "checked" shows.
        tagged.Tags.Add("source", "meter").Add("checked");
        await repository.SaveDataSamplesAsync(container, [new(series, [Sample(0, this.Value(0)), Sample(1, this.Value(1)), tagged.Build(), Sample(3, this.Value(3))])]);
        // Priority 3 at minute 2 becomes the current value there, over the tagged priority 1
        // record.
        await repository.SaveDataSamplesAsync(container, [new(series, [Sample(2, this.Value(20), status: 3)])]);

        // An instant query reads up to the given count of samples at or before the time, newest
        // first. With a count of 2 from minute 2, this gives minutes 2 and 1.
        var before = new InstantTimeSeriesQuery(At(2), 2) { IncludeTags = true, IncludeRecordByStatus = true };
        // AfterTime searches forward from the time, with the time included. The count of 5 exceeds
        // what exists, so only minutes 2 and 3 come back.
        var after = new InstantTimeSeriesQuery(At(2), 5) { AfterTime = true };
        DataSample<TValue>[] beforeSamples = (await repository.GetDataSamplesAsync(container, [series], before))[0].DataSamples.ToArray();
        DataSample<TValue>[] afterSamples = (await repository.GetDataSamplesAsync(container, [series], after))[0].DataSamples.ToArray();

        Assert.Equal([At(2), At(1)], beforeSamples.Select(s => s.Time));
        Assert.Equal(this.Value(20), beforeSamples[0].Value);
        // Minute 2 holds records for priorities 1 and 3.
        Assert.Equal(2, beforeSamples[0].RecordByStatus.Count);
        DataSample<TValue> record = beforeSamples[0].RecordByStatus[DataSampleStatus.FromPriority(1)];
        Assert.Equal([("source", "meter"), ("checked", null)], record.Tags.Select(t => (t.Name, t.Value)));
        Assert.Equal([At(2), At(3)], afterSamples.Select(s => s.Time));
        // Status records are read only when IncludeRecordByStatus is set, so the after query
        // returns none.
        Assert.Empty(afterSamples[0].RecordByStatus);
    }

    [Fact]
    public async Task GetDataSamplesAsync_Filters_MatchValidityIgnoredMissingAndStatuses()
    {
        ITimeSeriesRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        await repository.SaveDataSamplesAsync(container, [new(series, [
            Sample(0, this.Value(0)),
            DataSample.Create(At(1), this.Value(1)).WithValidity(false).WithUpdatedTime(At(1000)).Build(),
            DataSample.Create(At(2), this.Value(2)).WithIgnoredState(true).WithUpdatedTime(At(1000)).Build(),
            DataSample<TValue>.CreateMissing(At(3), At(1000)).Build(),
            Sample(4, this.Value(4), status: 7),
        ])]);

        // Builds a new query for each check, so the filter of one call does not carry into the
        // next.
        async Task<DateTime[]> TimesAsync(Action<IntervalTimeSeriesQuery> filter)
        {
            var query = new IntervalTimeSeriesQuery(At(0), At(4));
            filter(query);
            return (await repository.GetDataSamplesAsync(container, [series], query))[0].DataSamples.Select(s => s.Time).ToArray();
        }

        // Each filter picks out the one sample saved with that property: invalid at minute 1,
        // ignored at 2, missing at 3 and priority 7 at 4.
        Assert.Equal([At(1)], await TimesAsync(q => q.IsValid = false));
        Assert.Equal([At(2)], await TimesAsync(q => q.IsIgnored = true));
        Assert.Equal([At(3)], await TimesAsync(q => q.IsMissing = true));
        Assert.Equal([At(4)], await TimesAsync(q => q.Status.Includes.Add(DataSampleStatus.FromPriority(7))));
        // Excluding priority 7 leaves minutes 0 through 3, which also shows that both interval
        // bounds, 0 and 4, are included.
        Assert.Equal([At(0), At(1), At(2), At(3)], await TimesAsync(q => q.Status.Excludes.Add(DataSampleStatus.FromPriority(7))));
    }

    [Fact]
    public async Task GetDataSamplesAsync_Interval_IncludesBothBoundsOldestFirst()
    {
        ITimeSeriesRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        // The samples are saved out of order, yet reads still return them oldest first.
        await repository.SaveDataSamplesAsync(container, [new(series, [Sample(3, this.Value(3)), Sample(1, this.Value(1)), Sample(2, this.Value(2)), Sample(0, this.Value(0))])]);
        await repository.SaveDataSamplesAsync(container, [new(series, [Sample(1, this.Value(11), status: 4)])]);

        var query = new IntervalTimeSeriesQuery(At(1), At(3)) { IncludeRecordByStatus = true };
        IReadOnlyList<DataSample<TValue>> samples = (await repository.GetDataSamplesAsync(container, [series], query))[0].DataSamples;

        // Minutes 1 and 3 are the bounds and both are included. Minute 0 lies outside the
        // interval.
        Assert.Equal([At(1), At(2), At(3)], samples.Select(s => s.Time));
        // Minute 1's current value is the priority 4 sample, and the earlier priority 1 sample
        // remains as a record.
        Assert.Equal(this.Value(11), samples[0].Value);
        Assert.Equal(this.Value(1), samples[0].RecordByStatus[DataSampleStatus.FromPriority(1)].Value);
    }

    [Fact]
    public async Task GetDataSamplesAsync_WithSnapshotTime_ReadsTheSamplesAsTheyStoodThen()
    {
        ITimeSeriesRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        // Both first samples are updated at minute 1000. The later save at minute 0 is updated at
        // minute 1010.
        await repository.SaveDataSamplesAsync(container, [new(series, [Sample(0, this.Value(1), updatedMinute: 0), Sample(1, this.Value(5), updatedMinute: 0)])]);
        await repository.SaveDataSamplesAsync(container, [new(series, [Sample(0, this.Value(2), updatedMinute: 10)])]);

        // A snapshot at minute 1005 sees the state before the update at 1010, so minute 0 still
        // reads Value(1).
        var instant = new InstantTimeSeriesQuery(At(1), 2) { SnapshotTime = At(1005), IncludeTags = true };
        var interval = new IntervalTimeSeriesQuery(At(0), At(1)) { SnapshotTime = At(1005) };
        var current = new IntervalTimeSeriesQuery(At(0), At(1));

        // Instant from minute 1 with a count of 2, newest first: Value(5) at minute 1, then
        // Value(1) at minute 0 as it stood at 1005.
        Assert.Equal([this.Value(5), this.Value(1)], (await repository.GetDataSamplesAsync(container, [series], instant))[0].DataSamples.Select(s => s.Value));
        Assert.Equal([this.Value(1), this.Value(5)], (await repository.GetDataSamplesAsync(container, [series], interval))[0].DataSamples.Select(s => s.Value));
        // Without a snapshot, minute 0 reads the later Value(2).
        Assert.Equal([this.Value(2), this.Value(5)], (await repository.GetDataSamplesAsync(container, [series], current))[0].DataSamples.Select(s => s.Value));
    }

    [Fact]
    public async Task DeleteDataSamplesAsync_DeletesPastTheBlockSizeAndRefreshesTheBounds()
    {
        ITimeSeriesRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        var other = Series<TValue>.New();
        // Saves six samples at minutes 0..5 for series and one at minute 0 for other.
        await repository.SaveDataSamplesAsync(container, [
            new(series, Enumerable.Range(0, 6).Select(m => Sample(m, this.Value(m))).ToArray()),
            new(other, [Sample(0, this.Value(0))]),
        ]);
        // Reads the properties once, so the series' bounds exist before the deletion changes them.
        await repository.GetPropertiesAsync(container, series);

        DeletedDataSamplesResult result = await repository.DeleteDataSamplesAsync(
            container,
            new TimeSeriesDataSamplesDeletionCriteria([
                new(series, new DataSamplesDeletionCriteria(new IntervalTime(null, At(4)))),
                new(other, new DataSamplesDeletionCriteria(new IntervalTime(At(1), null))),
            ]),
            new TimeSeriesDataSamplesDeletionOptions());

        // The counts follow the order of the criteria: 5, then 0.
        Assert.Equal([5, 0], result.TimeSeries.Select(r => r.Count));
        ITimeSeriesProperties properties = await repository.GetPropertiesAsync(container, series);
        // Only minute 5 remains, so it is both the first and the last sample time.
        Assert.Equal(At(5), properties.FirstDataSampleTime);
        Assert.Equal(At(5), properties.LastDataSampleTime);
    }

    [Fact]
    public async Task DeleteDataSamplesStatusRecordsAsync_FallsBackToTheNextRecordAndReportsProgress()
    {
        ITimeSeriesRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        // Minute 0 now has a priority 1 record, which the next save puts under a priority 5 one.
        await repository.SaveDataSamplesAsync(container, [new(series, [Sample(0, this.Value(1), status: 1)])]);
        // Minutes 1 and 2 get only priority 5 records.
        await repository.SaveDataSamplesAsync(container, [new(series, [Sample(0, this.Value(5), status: 5, updatedMinute: 1), Sample(1, this.Value(6), status: 5), Sample(2, this.Value(7), status: 5)])]);
        var progress = new List<(int Done, int Total)>();

        // Removes the priority 5 records in minutes 0..1 and stamps the change with minute 2000.
        await repository.DeleteDataSamplesStatusRecordsAsync(
            container,
            new TimeSeriesDataSamplesStatusRecordsDeletionCriteria(At(2000), [
                new(series, new DataSamplesStatusRecordsDeletionCriteria(new IntervalTime(At(0), At(1)), DataSampleStatus.FromPriority(5))),
            ]),
            new TimeSeriesDataSamplesStatusRecordsDeletionOptions((done, total) => progress.Add((done, total))));

        var query = new IntervalTimeSeriesQuery(At(0), At(2)) { IncludeRecordByStatus = true };
        IReadOnlyList<DataSample<TValue>> samples = (await repository.GetDataSamplesAsync(container, [series], query))[0].DataSamples;
        // Minute 1 had only a priority 5 record, so its sample is gone. Minute 2 lies outside the
        // interval and stays.
        Assert.Equal([At(0), At(2)], samples.Select(s => s.Time));
        // Minute 0 falls back to its priority 1 value and takes minute 2000 as its update time,
        // with one record left.
        Assert.Equal(this.Value(1), samples[0].Value);
        Assert.Equal(At(2000), samples[0].UpdatedTime);
        Assert.Single(samples[0].RecordByStatus);
        // One criterion yields one report of 1 done out of 1.
        Assert.Equal([(1, 1)], progress);
    }

    [Fact]
    public async Task SavePropertiesAsync_RoundTripsComputeAndLockTimes()
    {
        ITimeSeriesRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();

        await repository.SavePropertiesAsync(container, series, new Properties(At(30), At(40)));

        // Reading through a new repository shows that the times were written to the database and
        // not only held by the saving instance.
        ITimeSeriesProperties properties = await this.NewRepository().GetPropertiesAsync(container, series);
        Assert.Equal(At(30), properties.LastComputeTime);
        Assert.Equal(At(40), properties.LockTime);
        // No samples were saved, so there is no first sample time.
        Assert.Null(properties.FirstDataSampleTime);
    }

    [Fact]
    public async Task Errors_EmptyConnectionStringMissingSeriesAndUseAfterDispose()
    {
        // An empty connection string is rejected when the repository is built.
        Assert.StartsWith("No connection string has been set", Assert.Throws<InvalidOperationException>(() => this.NewRepository(connectionString: "")).Message);
        ITimeSeriesRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);

        // A null series is rejected with ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => repository.GetPropertiesAsync(container, null!));
        ((dynamic)repository).Dispose();
        // After disposal, even a save of an empty list throws ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => repository.SaveDataSamplesAsync(container, []));
    }
}

[Collection(DatabaseCollection.Name)]
public sealed class DoubleTimeSeriesRepositoryTests(DatabaseFixture database) : TimeSeriesRepositoryTests<double>(database)
{
    protected override ITimeSeriesRepository<double> NewRepository(bool disableChangeset = false, int blockSize = 2, string? connectionString = null) =>
        new DoubleSqlTimeSeriesRepository(
            DatabaseFixture.CreateApplication(disableChangeset),
            this.Database.Options<DoubleSqlTimeSeriesRepositoryOptions>(o =>
            {
                // Saving and deletion both use the given block size.
                o.BlockSizeDataSamplesSaving = blockSize;
                o.BlockSizeDataSamplesDeletion = blockSize;
                // Keeps the fixture's connection string unless the test passes one.
                o.ConnectionString = connectionString ?? o.ConnectionString;
            }));

    /// <summary>
    /// For example, Value(1) is 1.5.
    /// </summary>
    protected override double Value(int number) => number + 0.5;

    [Fact]
    public async Task ConcurrentFirstCalls_ShareOneContainerCache()
    {
        ITimeSeriesRepository<double> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(this.Database);
        var first = Series<double>.New();
        var second = Series<double>.New();

        // Two first calls on a new repository and a new container run at the same time. Both must
        // complete and store their compute time.
        await Task.WhenAll(
            repository.SavePropertiesAsync(container, first, new Properties(At(30), null)),
            repository.SavePropertiesAsync(container, second, new Properties(At(30), null)));

        Assert.Equal(At(30), (await repository.GetPropertiesAsync(container, first)).LastComputeTime);
        Assert.Equal(At(30), (await repository.GetPropertiesAsync(container, second)).LastComputeTime);
    }

    [Fact]
    public async Task CancelledFirstCallForASeries_IsNotCached()
    {
        ITimeSeriesRepository<double> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(this.Database);
        var series = Series<double>.New();
        // A call for another series on this container completes before the cancelled call.
        await repository.GetPropertiesAsync(container, Series<double>.New());

        // A token that is already cancelled makes the call fail. ThrowsAnyAsync accepts
        // OperationCanceledException or a subtype such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => repository.GetPropertiesAsync(container, series, new CancellationToken(true)));
        // The save after the cancelled call must still succeed for that series.
        await repository.SavePropertiesAsync(container, series, new Properties(At(30), null));

        // A new repository reads the saved time back from the database.
        Assert.Equal(At(30), (await this.NewRepository().GetPropertiesAsync(container, series)).LastComputeTime);
    }

    [Fact]
    public async Task RefreshAsync_OfNoInstance_DoesNothing()
    {
        TimeSeriesDataContainer container = await NewContainerAsync(this.Database);
        // Runs one call through the full repository on this container before the instance
        // repository is used.
        await this.NewRepository().GetPropertiesAsync(container, Series<double>.New());
        // Builds the instance repository directly over the double data sample tables, using the
        // Microsoft.Data.SqlClient factory and the fixture's connection string.
        var instances = new SqlTimeSeriesInstanceRepository(Microsoft.Data.SqlClient.SqlClientFactory.Instance, SqlDataSampleTableSetDescription.Double.DataSamples, this.Database.ConnectionString);

        // An empty series list must complete without error.
        await instances.RefreshAsync(container, [], CancellationToken.None);
    }
}

[Collection(DatabaseCollection.Name)]
public sealed class BinaryTimeSeriesRepositoryTests(DatabaseFixture database) : TimeSeriesRepositoryTests<string>(database)
{
    protected override ITimeSeriesRepository<string> NewRepository(bool disableChangeset = false, int blockSize = 2, string? connectionString = null) =>
        new BinarySqlTimeSeriesRepository<string>(
            DatabaseFixture.CreateApplication(disableChangeset),
            this.Database.Options<BinarySqlTimeSeriesRepositoryOptions>(o =>
            {
                // Saving and deletion both use the given block size.
                o.BlockSizeDataSamplesSaving = blockSize;
                o.BlockSizeDataSamplesDeletion = blockSize;
                // Keeps the fixture's connection string unless the test passes one.
                o.ConnectionString = connectionString ?? o.ConnectionString;
            }),
            new StringSerializer());

    /// <summary>
    /// For example, Value(1) is "value-1".
    /// </summary>
    protected override string Value(int number) => "value-" + number;
}
