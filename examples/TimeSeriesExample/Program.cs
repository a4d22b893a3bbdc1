// The example: builds the public repositories as a user's program would, against the SQL Server
// given by its argument, applies the schema, runs each kind of job once and prints what came back.
using System.Text;
using FendaVia.Em2s;
using FendaVia.Em2s.Diagnostics.Metrics;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.DataSamples;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Em2s.TimeSeries.ForecastData.Sql;
using FendaVia.Em2s.TimeSeries.Sql;
using FendaVia.Em2s.TimeSeries.Sql.ForecastData;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.FeatureManagement;

// Runs against the SQL Server named by the first argument. It first applies the schema script (the
// second argument, or the default path) one batch at a time. It then gives the repositories a
// small service provider through Application and exercises containers, double and binary samples,
// forecasts and comments in turn, printing each result. The steps depend on their order: the
// container id saved first scopes every later call, the temperature series is shared by the
// double, forecast and comment sections, and later reads show what earlier saves and deletions
// left. Samples are built at minute offsets from one fixed UTC origin.
string connectionString = args[0];
// The default path is relative to the working directory, so without a second argument the example
// must be started from the directory that holds src.
string schemaPath = args.Length > 1 ? args[1] : "src/Sql/SqlTimeSeriesDatabase.sql";

// The schema, batch by batch.
using (var connection = new SqlConnection(connectionString))
{
    connection.Open();
    // GO is a batch separator of the client tools, not T-SQL, so the script is cut at each GO that
    // starts a line; pieces holding only whitespace, such as the one after a final GO, are skipped
    // rather than sent as empty commands.
    foreach (string batch in File.ReadAllText(schemaPath).Split("\nGO").Where(b => b.Trim().Length > 0))
    {
        using var command = new SqlCommand(batch, connection);
        command.ExecuteNonQuery();
    }
}

// The application that hands the repositories their services.
var services = new ServiceCollection();
// AddFeatureManagement reads flags from the FeatureManagement section of the registered
// IConfiguration, so this value makes DisableTimeSeriesDataSampleChangesetOnSave evaluate as not
// enabled.
services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
{
    ["FeatureManagement:DisableTimeSeriesDataSampleChangesetOnSave"] = "false",
}).Build());
services.AddFeatureManagement();
// Every service a repository asks for must be registered before BuildServiceProvider, because
// Application.GetService uses GetRequiredService, which throws for a missing registration.
services.AddSingleton<SqlTimeSeriesPerformanceInstrumentation>();
var application = new Application(services.BuildServiceProvider());

// Minutes after a fixed UTC midnight; for example, At(1) prints as 00:01 and At(105) as 01:45.
DateTime At(int minute) => new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(minute);
// With no optional arguments a sample has status priority 1 and an updated time of At(100).
// Sample(1, 25.0, status: 3, updated: 10) gives 25.0 at 00:01 with priority 3, updated at At(110).
DataSample<T> Sample<T>(int minute, T value, byte status = 1, int updated = 0) =>
    DataSample.Create(At(minute), value).WithStatus(DataSampleStatus.FromPriority(status)).WithUpdatedTime(At(100 + updated)).Build();
// A missing sample prints "missing" in place of its value, so a gap stays visible, for example
// "00:01=missing (status 3)".
string Show<T>(IEnumerable<DataSample<T>> samples) => string.Join(", ", samples.Select(s => $"{s.Time:HH:mm}={(s.IsMissing ? "missing" : s.Value)} (status {s.Status.Priority})"));

// A container.
var containers = new SqlTimeSeriesDataContainerRepository(Options.Create(new SqlTimeSeriesDataContainerRepositoryOptions { ConnectionString = connectionString }));
// The record is passed with a null Id, and the returned id is wrapped in TimeSeriesDataContainer
// for every later repository call.
int containerId = await containers.SaveAsync(new Container(null, "example"));
var container = new TimeSeriesDataContainer(containerId);
// Single throws unless exactly one container named "example" is found.
Console.WriteLine($"container: id {containerId}, found by name: {(await containers.FindAsync(new TimeSeriesDataContainerCriteria { Name = "example" })).Single().Id}");

// Double samples: save, instant, interval and snapshot reads.
var doubles = new DoubleSqlTimeSeriesRepository(application, Options.Create(new DoubleSqlTimeSeriesRepositoryOptions { ConnectionString = connectionString }));
// A new Guid on each run keeps this series apart from data that earlier runs left in the same
// database.
var temperature = new Series<double>(Guid.NewGuid());
SavedDataSamplesResult<double> saved = await doubles.SaveDataSamplesAsync(container, [new(temperature, [Sample(0, 20.5), Sample(1, 21.0), Sample(2, 21.5)])]);
Console.WriteLine($"double saved: {Show(saved.TimeSeries[0].DataSamples.Select(s => s.SavedSample))}");
// This saves a second sample at 00:01 with value 25.0, priority 3 and updated time At(110), next
// to the priority 1 sample saved above with updated time At(100).
await doubles.SaveDataSamplesAsync(container, [new(temperature, [Sample(1, 25.0, status: 3, updated: 10)])]);
// The query asks for the time 00:01 with a count of 2.
var instant = new InstantTimeSeriesQuery(At(1), 2);
Console.WriteLine($"double instant at 00:01, 2 before: {Show((await doubles.GetDataSamplesAsync(container, [temperature], instant))[0].DataSamples)}");
var interval = new IntervalTimeSeriesQuery(At(0), At(2)) { IncludeRecordByStatus = true };
Console.WriteLine($"double interval 00:00-00:02: {Show((await doubles.GetDataSamplesAsync(container, [temperature], interval))[0].DataSamples)}");
// The snapshot time At(105) lies between the first save's updated time, At(100), and the
// correction's, At(110).
var snapshot = new IntervalTimeSeriesQuery(At(0), At(2)) { SnapshotTime = At(105) };
Console.WriteLine($"double snapshot before the correction: {Show((await doubles.GetDataSamplesAsync(container, [temperature], snapshot))[0].DataSamples)}");

// A status record deletion, a sample deletion and properties.
await doubles.DeleteDataSamplesStatusRecordsAsync(
    container,
    new TimeSeriesDataSamplesStatusRecordsDeletionCriteria(At(200), [new(temperature, new DataSamplesStatusRecordsDeletionCriteria(new IntervalTime(null, null), DataSampleStatus.FromPriority(3)))]),
    new TimeSeriesDataSamplesStatusRecordsDeletionOptions((done, total) => Console.WriteLine($"status record deletion: {done} of {total} series done")));
// The deletion above names priority 3 over an interval open at both ends, and the correction is
// the only priority 3 sample saved. Its callback receives counts of series done and in total.
Console.WriteLine($"double after the status 3 deletion: {Show((await doubles.GetDataSamplesAsync(container, [temperature], interval))[0].DataSamples)}");
// IntervalTime(At(2), null) is open at its end; of the temperature times 00:00, 00:01 and 00:02,
// only 00:02 falls inside it.
DeletedDataSamplesResult deleted = await doubles.DeleteDataSamplesAsync(
    container,
    new TimeSeriesDataSamplesDeletionCriteria([new(temperature, new DataSamplesDeletionCriteria(new IntervalTime(At(2), null)))]),
    new TimeSeriesDataSamplesDeletionOptions());
Console.WriteLine($"double deletion from 00:02: {deleted.TimeSeries[0].Count} sample(s)");
// The properties carry a LastComputeTime of At(300), printed as 05:00, and no lock time.
await doubles.SavePropertiesAsync(container, temperature, new Properties(At(300), null));
ITimeSeriesProperties properties = await doubles.GetPropertiesAsync(container, temperature);
Console.WriteLine($"properties: first {properties.FirstDataSampleTime:HH:mm}, last {properties.LastDataSampleTime:HH:mm}, computed {properties.LastComputeTime:HH:mm}");

// Binary samples, with the caller's serializer.
var binaries = new BinarySqlTimeSeriesRepository<string>(application, Options.Create(new BinarySqlTimeSeriesRepositoryOptions { ConnectionString = connectionString }), new Utf8Serializer());
var events = new Series<string>(Guid.NewGuid());
// These strings reach the database as bytes from Utf8Serializer.Serialize and come back through
// Deserialize.
await binaries.SaveDataSamplesAsync(container, [new(events, [Sample(0, "started"), Sample(5, "stopped")])]);
// The interval At(0) to At(10) covers both event samples, at 00:00 and 00:05.
Console.WriteLine($"binary interval: {Show((await binaries.GetDataSamplesAsync(container, [events], new IntervalTimeSeriesQuery(At(0), At(10))))[0].DataSamples)}");

// A forecast saved, read and listed.
var forecasts = new DoubleSqlTimeSeriesForecastDataRepository(application, Options.Create(new DoubleSqlTimeSeriesForecastDataRepositoryOptions { ConnectionString = connectionString }));
// This forecast is issued at At(60) and holds samples at 01:01 and 01:02; the next call saves a
// second forecast, issued at At(90), with one sample at 01:31.
await forecasts.SaveDataSamplesAsync(container, [new(temperature, new ForecastDataSamples<double>(new Forecast(At(60)), [Sample(61, 22.0), Sample(62, 22.5)]))]);
await forecasts.SaveDataSamplesAsync(container, [new(temperature, new ForecastDataSamples<double>(new Forecast(At(90)), [Sample(91, 23.0)]))]);
// The query selects the forecast issued at At(60) and the samples of the interval 01:00 to 01:10.
// The null-forgiving access on the next line throws if no forecast comes back.
ForecastDataSamples<double>? forecast = (await forecasts.GetDataSamplesAsync(container, [temperature], new TimeSeriesForecastDataIntervalQuery(At(60), new IntervalTimeSeriesQuery(At(60), At(70)))))[0].Forecast;
Console.WriteLine($"forecast of 01:00: {Show(forecast!.DataSamples)}");
// The interval At(60) to At(120) takes in both issue times, 01:00 and 01:30; listed[0] belongs to
// the only series asked for.
IReadOnlyList<TimeSeriesForecasts> listed = await forecasts.GetForecastsAsync(container, [temperature], new ForecastIntervalQuery(At(60), At(120)));
Console.WriteLine($"forecasts 01:00-02:00: {string.Join(", ", listed[0].Forecasts.Select(f => f.Time.ToString("HH:mm")))}");

// A comment created, found, updated and deleted.
var comments = new SqlDataSamplesCommentRepository(Options.Create(new SqlDataSamplesCommentRepositoryOptions { ConnectionString = connectionString }));
// The comment is attached to the temperature samples at 00:00 and 00:01, and the returned id is
// used for the update and the deletion.
int commentId = await comments.CreateAsync(container, temperature, new Creation("note", "sensor cleaned", [At(0), At(1)]));
// The update passes At(400) as the updated time, and this record reports the same value as its
// created time.
await comments.UpdateAsync(new Comment(commentId, "maintenance", "sensor cleaned and calibrated", "example", At(400)));
// The deletion names only the 00:00 time of the comment.
await comments.DeleteAsync(container, temperature, new DataSamplesCommentDeletion(commentId, [At(0)]));
// The criteria object is left empty, and the loop prints each time returned with every comment at
// that time.
foreach (IDataSamplesCommentTimePersistence found in await comments.FindAsync(container, temperature, new DataSamplesCommentCriteria()))
{
    Console.WriteLine($"comment at {found.Time:HH:mm}: {string.Join("; ", found.Comments.Select(c => $"#{c.Id} {c.Type}: {c.Message}"))}");
}

/// <summary>
/// Being a record, Series compares by its Guid, so two instances with the same Id are equal.
/// </summary>
internal sealed record Series<T>(Guid Id) : ITimeSeries<T>;

internal sealed record Container(int? Id, string Name) : ITimeSeriesDataContainerInfo;

internal sealed record Properties(DateTime? LastComputeTime, DateTime? LockTime) : ITimeSeriesPersistableProperties;

/// <summary>
/// The creation reports a fixed UTC creation time six hours after At(0), and its updated time is
/// the same.
/// </summary>
internal sealed record Creation(string Type, string Message, IReadOnlyCollection<DateTime> Times) : IDataSamplesCommentCreationPersistence
{
    public string CreatedBy => "example";

    public DateTime CreatedDateTime => new(2026, 1, 1, 6, 0, 0, DateTimeKind.Utc);

    public string UpdatedBy => "example";

    public DateTime UpdatedDateTime => this.CreatedDateTime;
}

/// <summary>
/// The created time mirrors UpdatedDateTime, so an update also reports the new time as the creation
/// time.
/// </summary>
internal sealed record Comment(int Id, string Type, string Message, string UpdatedBy, DateTime UpdatedDateTime) : IDataSamplesCommentPersistence
{
    public string CreatedBy => "example";

    public DateTime CreatedDateTime => this.UpdatedDateTime;
}

/// <summary>
/// Deserialize must undo Serialize, since binary samples are read back only through this pair.
/// </summary>
internal sealed class Utf8Serializer : IDataSampleValueBinarySerializer<string>
{
    public byte[] Serialize(string value) => Encoding.UTF8.GetBytes(value);

    public string Deserialize(byte[] data) => Encoding.UTF8.GetString(data);
}

/// <summary>
/// The service provider is adapted to ISiteApplicationInstance, which is how the repositories reach
/// the registered services.
/// </summary>
internal sealed class Application(IServiceProvider services) : ISiteApplicationInstance
{
    public T GetService<T>() => services.GetRequiredService<T>();
}
