namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Options for <see cref="BinarySqlTimeSeriesRepository{TValue}"/>.
/// </summary>
public class BinarySqlTimeSeriesRepositoryOptions
	: BinaryTimeSeriesRepositoryOptions
{
}
