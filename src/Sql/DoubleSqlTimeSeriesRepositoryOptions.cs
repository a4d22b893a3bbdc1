namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Represents options for a <see cref="DoubleSqlTimeSeriesRepository"/>
    /// </summary>
    public sealed class DoubleSqlTimeSeriesRepositoryOptions : TimeSeriesRepositoryOptions
    {        
        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleSqlTimeSeriesRepositoryOptions"/> class.
        /// </summary>
        public DoubleSqlTimeSeriesRepositoryOptions()
        {
            
        }
    }
}
