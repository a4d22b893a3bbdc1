namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Describes the database table containing <see cref="SqlTimeSeriesInstance"/>s.
    /// </summary>
    internal sealed class SqlTimeSeriesInstanceDescription
    {
        /// <summary>
        /// Only one shared instance is used, through Instance.
        /// </summary>
        public SqlTimeSeriesInstanceDescription()
        {
        }

        /// <summary>
        /// Gets a unique instance of this class.
        /// </summary>
        public static SqlTimeSeriesInstanceDescription Instance => instance;

        /// <summary>
        /// Gets the name of the table.
        /// </summary>
        public string Name => "TimeSeriesInstance";

        /// <summary>
        /// Gets the name of the key column.
        /// </summary>
        public string IdColumn => "Id";

        /// <summary>
        /// Gets the name of the time series unique identity column.
        /// </summary>
        public string TimeSeriesIdColumn => "TimeSeriesId";

        /// <summary>
        /// Gets the name of the time series container column.
        /// </summary>
        public string DataContainerIdColumn => "DataContainerId";

        /// <summary>
        /// Gets the name of the column containing the time when the time series data has been last computed.
        /// </summary>
        public string LastComputeTimeColumn => "LastComputeTime";

        /// <summary>
        /// Gets the name of the lock time column.
        /// </summary>
        public string LockTimeColumn => "LockTime";

        /// <summary>
        /// Gets the name of the column containing the time of the earliest time series data sample.
        /// </summary>
        public string FirstDataSampleTimeColumn => "FirstDataSampleTime";

        public string FirstForecastDataSampleTimeColumn => "FirstForecastDataSampleTime";

        /// <summary>
        /// Gets the name of the column containing the time of the latest time series data sample.
        /// </summary>
        public string LastDataSampleTimeColumn => "LastDataSampleTime";

        public string LastForecastDataSampleTimeColumn => "LastForecastDataSampleTime";

        #region Fields

        /// <summary>
        /// Created once, when the type is initialized.
        /// </summary>
        private static readonly SqlTimeSeriesInstanceDescription instance = new();
        #endregion
    }
}
