namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Represents the options for the <see cref="SqlTimeSeriesDataContainerRepository"/> class.
    /// </summary>
    public class SqlTimeSeriesDataContainerRepositoryOptions
    {
        /// <summary>
        /// Initializes a new instance of <see cref="SqlTimeSeriesDataContainerRepositoryOptions"/>.
        /// </summary>
        public SqlTimeSeriesDataContainerRepositoryOptions()
        {
        }

        /// <summary>
        /// Gets or sets the database connection string.
        /// </summary>
        ///
        /// <value>
        /// The database connection string.
        /// </value>
        public string? ConnectionString
        {
            // Nullable here; SqlTimeSeriesDataContainerRepository rejects null or whitespace when
            // it is constructed.
            get;
            set;
        }
    }
}
