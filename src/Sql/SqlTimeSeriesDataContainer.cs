namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Represents a SQL time series data container.
    /// </summary>
    internal sealed class SqlTimeSeriesDataContainer : ITimeSeriesDataContainerInfo
    {
        /// <summary>
        /// EF Core materializes rows through this parameterless constructor.
        /// </summary>
        public SqlTimeSeriesDataContainer()
        {
        }

        /// <summary>
        /// Null until the entity is saved; SaveAsync treats null as "insert new".
        /// </summary>
        public int? Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
    }
}
