namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql;


/// <summary>
/// Represents the options describing behavior of the SQL time series forecast data repository storing <see cref="double"/> values.
/// </summary>
public class DoubleSqlTimeSeriesForecastDataRepositoryOptions : TimeSeriesForecastDataRepositoryOptions
{
}
