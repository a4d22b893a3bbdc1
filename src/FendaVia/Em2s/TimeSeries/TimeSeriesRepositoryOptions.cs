namespace FendaVia.Em2s.TimeSeries;

using FendaVia.Em2s.TimeSeries.ForecastData;

/// <summary>
/// The options of a time series repository.
/// </summary>
public class TimeSeriesRepositoryOptions
{
    /// <summary>Gets or sets the database connection string.</summary>
    public string? ConnectionString { get; set; }

    /// <summary>Gets or sets the number of samples written by one call of the database.</summary>
    public int BlockSizeDataSamplesSaving { get; set; } = 1000;

    /// <summary>Gets or sets the number of samples deleted by one statement.</summary>
    public int BlockSizeDataSamplesDeletion { get; set; } = 1000;
}

/// <summary>
/// The options of a time series repository of binary serialized values.
/// </summary>
public class BinaryTimeSeriesRepositoryOptions : TimeSeriesRepositoryOptions
{
}

/// <summary>
/// The options of a forecast data repository of binary serialized values.
/// </summary>
public class BinaryTimeSeriesForecastDataRepositoryOptions : TimeSeriesForecastDataRepositoryOptions
{
}
