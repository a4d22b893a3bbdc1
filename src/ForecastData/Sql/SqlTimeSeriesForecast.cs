/*
 * Represents one forecast row from the query results as an instance id and a UTC time. FromRecord
 * reads the time from column 0 and, when no default id is given, the instance id from column 1,
 * which matches the two-column rows of multi-instance queries.
 */
using FendaVia.Em2s.Data.Sql;
using System;
using System.Data;

namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql
{
    internal sealed class SqlTimeSeriesForecast
    {
        #region Public methods
        public static SqlTimeSeriesForecast FromRecord(IDataRecord dataRecord, int? defaultInstanceId)
        {
            ValidationHelper.IsNotNull(dataRecord, nameof(dataRecord));
            ValidationHelper.IsBetween(dataRecord.FieldCount, 0, 2);
            ValidationHelper.IsValidId(defaultInstanceId, nameof(defaultInstanceId));

            // SpecifyKind only labels the stored value as UTC without shifting it, which the
            // constructor's UTC check requires.
            var time = DateTime.SpecifyKind(dataRecord.GetDateTime(0), DateTimeKind.Utc);
            // Single-instance results carry only the time column, so the caller supplies the id.
            // Otherwise the id is read from column 1.
            if (defaultInstanceId != null)
                return new SqlTimeSeriesForecast(defaultInstanceId.Value, time);
            else
                return new SqlTimeSeriesForecast(dataRecord.GetInt32(1), time);
        }
        #endregion


        #region Public properties
        public int InstanceId => instanceId;
        public DateTime Time => time;
        #endregion


        #region SqlTimeSeriesForecast construction
        private SqlTimeSeriesForecast(int instanceId, DateTime time)
        {
            ValidationHelper.IsValidId(instanceId, nameof(instanceId));
            ValidationHelper.IsUtcDateTime(time, nameof(time));
            ValidationHelper.HasNoMillisecond(time, nameof(time));

            this.instanceId = instanceId;
            this.time = time;
        }
        #endregion


        #region SqlTimeSeriesForecast fields
        private readonly int instanceId;
        private readonly DateTime time;
        #endregion
    }
}
