/*
 * Runs the same forecast repository tests for each value type. The abstract class holds the facts,
 * and the double and binary subclasses supply how to build the repository and how to turn a number
 * into a value. Samples are saved under a forecast time through SaveDataSamplesAsync, then read
 * back through GetDataSamplesAsync or GetForecastsAsync, or reduced with
 * DeleteForecastDataSamplesStatusRecordsAsync. Both subclasses set a saving block size of 2, so a
 * save of more than two samples spans several blocks.
 */
namespace FendaVia.Em2s.TimeSeries.Sql.Tests;

using FendaVia.Em2s.TimeSeries.DataSamples;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Em2s.TimeSeries.ForecastData.Sql;
using FendaVia.Em2s.TimeSeries.Sql.ForecastData;
using Xunit;
using static TestData;

/// <summary>
/// The jobs of a forecast data repository, run for each value type.
/// </summary>
public abstract class ForecastDataRepositoryTests<TValue>(DatabaseFixture database)
{
    /// <summary>
    /// Exposes the primary constructor parameter to subclasses, which cannot reach it directly.
    /// </summary>
    protected DatabaseFixture Database => database;

    /// <summary>
    /// A non-null connectionString replaces the fixture's one, which lets the error test pass a
    /// blank string.
    /// </summary>
    protected abstract ITimeSeriesForecastDataRepository<TValue> NewRepository(string? connectionString = null);

    /// <summary>
    /// Maps a number to a distinct TValue so the assertions can tell which saved sample came back.
    /// </summary>
    protected abstract TValue Value(int number);

    [Fact]
    public async Task SaveDataSamplesAsync_CreatesTheForecastAndReturnsTheStoredSamples()
    {
        ITimeSeriesForecastDataRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        var empty = Series<TValue>.New();
        var forecast = new Forecast(At(60));

        // Minute 61 is sent twice, and the second copy is updated five minutes later, so it
        // replaces the first: the stored values are Value(2), Value(3) and Value(4). The empty
        // series still gets an entry in the result, with no samples.
        SavedForecastDataSamplesResult<TValue> result = await repository.SaveDataSamplesAsync(container, [
            new(series, new ForecastDataSamples<TValue>(forecast, [Sample(61, this.Value(1)), Sample(61, this.Value(2), updatedMinute: 5), Sample(62, this.Value(3)), Sample(63, this.Value(4))])),
            new(empty, new ForecastDataSamples<TValue>(forecast, [])),
        ]);

        Assert.Equal([this.Value(2), this.Value(3), this.Value(4)], result.TimeSeries[0].DataSamples.Select(s => s.SavedSample.Value));
        Assert.Empty(result.TimeSeries[1].DataSamples);
        // The table name comes from the value type: Double gives timeseriesforecastdouble, and
        // String is replaced to give timeseriesforecastbinary. Exactly one forecast row must exist
        // for the series' instance.
        Assert.Equal(1L, await database.QueryPostgresAsync(
            $"SELECT count(*) FROM timeseriesforecast{typeof(TValue).Name.Replace("String", "binary").ToLowerInvariant()} f JOIN timeseriesinstance i ON i.id = f.instanceid WHERE i.timeseriesid = '{series.Id}'"));
    }

    [Fact]
    public async Task GetDataSamplesAsync_ReadsTheForecastSamplesOfTheInterval()
    {
        ITimeSeriesForecastDataRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        var forecast = new Forecast(At(60));
        // This sample has priority 1 and a tag. The later save at the same minute with priority 4
        // becomes the current value, and this sample stays as the priority 1 record.
        DataSampleBuilder<TValue> tagged = DataSample.Create(At(62), this.Value(2)).WithStatus(DataSampleStatus.FromPriority(1)).WithUpdatedTime(At(1000));
        tagged.Tags.Add("model", "v2");
        // Minute 70 lies outside the interval read below.
        await repository.SaveDataSamplesAsync(container, [new(series, new ForecastDataSamples<TValue>(forecast, [Sample(61, this.Value(1)), tagged.Build(), Sample(70, this.Value(9))]))]);
        await repository.SaveDataSamplesAsync(container, [new(series, new ForecastDataSamples<TValue>(forecast, [Sample(62, this.Value(22), status: 4)]))]);

        // Reads forecast minute 60 over minutes 61..62, with both bounds included, along with tags
        // and status records.
        ForecastDataSamples<TValue>? read = (await repository.GetDataSamplesAsync(container, [series],
            new TimeSeriesForecastDataIntervalQuery(At(60), new IntervalTimeSeriesQuery(At(61), At(62)) { IncludeTags = true, IncludeRecordByStatus = true })))[0].Forecast;
        // The forecast exists but has no samples in 80..90, so Forecast is set and holds an empty
        // list.
        ForecastDataSamples<TValue>? outside = (await repository.GetDataSamplesAsync(container, [series],
            new TimeSeriesForecastDataIntervalQuery(At(60), new IntervalTimeSeriesQuery(At(80), At(90)))))[0].Forecast;
        // No forecast was saved at minute 30, so Forecast is null, which tells no forecast apart
        // from no samples.
        ForecastDataSamples<TValue>? none = (await repository.GetDataSamplesAsync(container, [series],
            new TimeSeriesForecastDataIntervalQuery(At(30), new IntervalTimeSeriesQuery(At(61), At(62)))))[0].Forecast;

        Assert.Equal(At(60), read!.Forecast.Time);
        // Minute 62 reads Value(22), the priority 4 sample, so the record with the larger priority
        // is the current value.
        Assert.Equal([this.Value(1), this.Value(22)], read.DataSamples.Select(s => s.Value));
        Assert.Equal("v2", read.DataSamples[1].RecordByStatus[DataSampleStatus.FromPriority(1)].Tags.Single().Value);
        Assert.Empty(outside!.DataSamples);
        Assert.Null(none);
    }

    [Fact]
    public async Task GetForecastsAsync_ReadsTheLatestForecastAtTheStartAndTheLaterOnes()
    {
        ITimeSeriesForecastDataRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var first = Series<TValue>.New();
        var second = Series<TValue>.New();
        // Each save makes one forecast at the given minute with a single sample one minute later.
        // The first series gets forecasts at 0, 10, 20, 30 and 50; the second gets forecasts at 5
        // and 25.
        foreach ((Series<TValue> series, int minute) in new[] { (first, 0), (first, 10), (first, 20), (first, 30), (first, 50), (second, 5), (second, 25) })
        {
            await repository.SaveDataSamplesAsync(container, [new(series, new ForecastDataSamples<TValue>(new Forecast(At(minute)), [Sample(minute + 1, this.Value(minute))]))]);
        }

        // For the first series the interval 15..30 returns 10, the latest forecast at or before
        // the start, then 20 and 30. Minute 30 is kept because the end bound is included, and 50
        // lies past it.
        IReadOnlyList<TimeSeriesForecasts> single = await repository.GetForecastsAsync(container, [first], new ForecastIntervalQuery(At(15), At(30)));
        // Results follow the order of the series passed in and carry the same series objects.
        IReadOnlyList<TimeSeriesForecasts> several = await repository.GetForecastsAsync(container, [second, first], new ForecastIntervalQuery(At(15), At(30)));

        Assert.Equal([At(10), At(20), At(30)], single[0].Forecasts.Select(f => f.Time));
        Assert.Same(second, several[0].TimeSeries);
        // For the second series, 5 is the latest forecast before minute 15 and 25 falls inside the
        // interval.
        Assert.Equal([At(5), At(25)], several[0].Forecasts.Select(f => f.Time));
        Assert.Equal([At(10), At(20), At(30)], several[1].Forecasts.Select(f => f.Time));
    }

    [Fact]
    public async Task DeleteForecastDataSamplesStatusRecordsAsync_FallsBackToTheNextRecord()
    {
        ITimeSeriesForecastDataRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);
        var series = Series<TValue>.New();
        var forecast = new Forecast(At(60));
        await repository.SaveDataSamplesAsync(container, [new(series, new ForecastDataSamples<TValue>(forecast, [Sample(61, this.Value(1)), Sample(62, this.Value(2))]))]);
        // Priority 6 records now sit over the priority 1 records at minutes 61 and 62.
        await repository.SaveDataSamplesAsync(container, [new(series, new ForecastDataSamples<TValue>(forecast, [Sample(61, this.Value(11), status: 6), Sample(62, this.Value(12), status: 6)]))]);
        var progress = new List<(int, int)>();

        // Removes only the priority 6 record at minute 61, stamps the change with minute 2000, and
        // collects every progress report.
        await repository.DeleteForecastDataSamplesStatusRecordsAsync(
            container,
            new TimeSeriesForecastDataSamplesStatusRecordsDeletionCriteria(forecast, At(2000), [
                new(series, new DataSamplesStatusRecordsDeletionCriteria(new IntervalTime(At(61), At(61)), DataSampleStatus.FromPriority(6))),
            ]),
            new TimeSeriesDataSamplesStatusRecordsDeletionOptions((done, total) => progress.Add((done, total))));

        IReadOnlyList<DataSample<TValue>> samples = (await repository.GetDataSamplesAsync(container, [series],
            new TimeSeriesForecastDataIntervalQuery(At(60), new IntervalTimeSeriesQuery(At(61), At(62)))))[0].Forecast!.DataSamples;
        // Minute 61 falls back to Value(1) from its remaining priority 1 record. Minute 62 lies
        // outside the interval and keeps Value(12).
        Assert.Equal([this.Value(1), this.Value(12)], samples.Select(s => s.Value));
        // The fallback sample takes the deletion's update time, minute 2000.
        Assert.Equal(At(2000), samples[0].UpdatedTime);
        // One deletion criterion yields a single report of 1 done out of 1.
        Assert.Equal([(1, 1)], progress);
    }

    [Fact]
    public async Task Errors_EmptyConnectionStringAndUseAfterDispose()
    {
        // A connection string of a single space is rejected when the repository is built.
        Assert.StartsWith("No connection string has been set", Assert.Throws<InvalidOperationException>(() => this.NewRepository(connectionString: " ")).Message);
        ITimeSeriesForecastDataRepository<TValue> repository = this.NewRepository();
        TimeSeriesDataContainer container = await NewContainerAsync(database);

        ((IDisposable)repository).Dispose();

        // After Dispose, a call throws ObjectDisposedException even when it names no series.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => repository.GetForecastsAsync(container, [], new ForecastIntervalQuery(At(0), At(1))));
    }
}

[Collection(DatabaseCollection.Name)]
public sealed class DoubleForecastDataRepositoryTests(DatabaseFixture database) : ForecastDataRepositoryTests<double>(database)
{
    protected override ITimeSeriesForecastDataRepository<double> NewRepository(string? connectionString = null) =>
        new DoubleSqlTimeSeriesForecastDataRepository(
            DatabaseFixture.CreateApplication(),
            this.Database.Options<DoubleSqlTimeSeriesForecastDataRepositoryOptions>(o =>
            {
                // With a block size of 2, the four-sample save of the first test goes out in two
                // blocks.
                o.BlockSizeDataSamplesSaving = 2;
                // Keeps the fixture's connection string unless the test passes one.
                o.ConnectionString = connectionString ?? o.ConnectionString;
            }));

    /// <summary>
    /// For example, Value(1) is 1.25.
    /// </summary>
    protected override double Value(int number) => number + 0.25;
}

[Collection(DatabaseCollection.Name)]
public sealed class BinaryForecastDataRepositoryTests(DatabaseFixture database) : ForecastDataRepositoryTests<string>(database)
{
    /// <summary>
    /// The binary repository stores values as bytes through the given StringSerializer.
    /// </summary>
    protected override ITimeSeriesForecastDataRepository<string> NewRepository(string? connectionString = null) =>
        new BinarySqlTimeSeriesForecastDataRepository<string>(
            DatabaseFixture.CreateApplication(),
            this.Database.Options<BinarySqlTimeSeriesForecastDataRepositoryOptions>(o =>
            {
                o.BlockSizeDataSamplesSaving = 2;
                o.ConnectionString = connectionString ?? o.ConnectionString;
            }),
            new StringSerializer());

    /// <summary>
    /// For example, Value(1) is "forecast-1".
    /// </summary>
    protected override string Value(int number) => "forecast-" + number;
}
