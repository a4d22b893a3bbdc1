/*
 * Builds the forecast table name from a fixed prefix plus the table set's value type name, and
 * exposes fixed column names for that table.
 */
using System;

using FendaVia.Em2s.TimeSeries.Sql;

namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql;

internal sealed class SqlTimeSeriesForecastTableDescription
{
	private readonly string name;

	public SqlTimeSeriesForecastTableDescription(ISqlDataSampleTableSetDescription tables)
	{
		ValidationHelper.IsNotNull(tables, nameof(tables));

		// A ValueTypeName of "Double" would give "TimeSeriesForecastDouble".
		name = "TimeSeriesForecast" + tables.ValueTypeName;
	}

	public String Name => name;

	public String IdColumn => "Id";
	 
	public String InstanceIdColumn => "InstanceId";

	public String TimeColumn => "Time";
}
