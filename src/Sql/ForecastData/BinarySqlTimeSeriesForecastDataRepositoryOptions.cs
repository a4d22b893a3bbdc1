using Microsoft.Extensions.Options;

using FendaVia.Em2s.TimeSeries.ForecastData.Sql;

namespace FendaVia.Em2s.TimeSeries.Sql.ForecastData
{
    /// <summary>
    /// Stores the binary forecast data repository options.
    /// </summary>
    /// <remarks>
    /// This is a transitional class provided to easy migration from
    /// versions prior to 4.10.
    /// </remarks>
    public class BinarySqlTimeSeriesForecastDataRepositoryOptions
        : BinaryTimeSeriesForecastDataRepositoryOptions
    {
    }
}
