/*
 * Builds the shared inputs for the repository tests: minute offsets from one fixed UTC instant,
 * samples with a status and an update time, a fresh container per call, and small records that
 * implement the repository interfaces. Every container name and series id is new, so tests that
 * share one database do not see each other's rows.
 */
namespace FendaVia.Em2s.TimeSeries.Sql.Tests;

using FendaVia.Em2s.TimeSeries.DataSamples;

/// <summary>
/// The time series, containers and samples that the tests give the repositories, as a caller would.
/// </summary>
internal static class TestData
{
    /// <summary>
    /// At(n) is n minutes after this instant and keeps the UTC kind, which the local-time comment
    /// test relies on when it calls ToLocalTime.
    /// </summary>
    public static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static DateTime At(int minutes) => T0.AddMinutes(minutes);

    /// <summary>
    /// The status defaults to priority 1 and the update time to minute 1000. A positive
    /// updatedMinute makes a sample newer than one saved at the same time with the default.
    /// </summary>
    public static DataSample<TValue> Sample<TValue>(int minute, TValue value, byte status = 1, int updatedMinute = 0) =>
        DataSample.Create(At(minute), value)
            .WithStatus(DataSampleStatus.FromPriority(status))
            .WithUpdatedTime(At(1000 + updatedMinute))
            .Build();

    public static async Task<TimeSeriesDataContainer> NewContainerAsync(DatabaseFixture database)
    {
        var repository = new SqlTimeSeriesDataContainerRepository(database.Options<SqlTimeSeriesDataContainerRepositoryOptions>());
        // The Guid in the name keeps container names unique across tests and runs.
        return new TimeSeriesDataContainer(await repository.SaveAsync(new Container(null, "container-" + Guid.NewGuid())));
    }

    public sealed record Series<TValue>(Guid Id) : ITimeSeries<TValue>
    {
        public static Series<TValue> New() => new(Guid.NewGuid());
    }

    public sealed record Properties(DateTime? LastComputeTime, DateTime? LockTime) : ITimeSeriesPersistableProperties;

    public sealed record Container(int? Id, string Name) : ITimeSeriesDataContainerInfo;

    /// <summary>A caller's serializer of strings for the binary repositories.</summary>
    public sealed class StringSerializer : IDataSampleValueBinarySerializer<string>
    {
        /// <summary>
        /// Uses UTF-8 in both directions, so a string round-trips unchanged.
        /// </summary>
        public byte[] Serialize(string value) => System.Text.Encoding.UTF8.GetBytes(value);

        public string Deserialize(byte[] data) => System.Text.Encoding.UTF8.GetString(data);
    }
}
