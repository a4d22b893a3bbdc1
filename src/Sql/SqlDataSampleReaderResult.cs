/*
 * An immutable pair holding one data sample read from a reader and a flag saying whether more rows
 * follow.
 */
using FendaVia.Em2s.TimeSeries.DataSamples;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    internal struct SqlDataSampleReaderResult<TValue>
    {
        public SqlDataSampleReaderResult(DataSample<TValue> dataSample, bool hasMoreRows)
        {
            DataSample  = dataSample;
            HasMoreRows = hasMoreRows;
        }

        public DataSample<TValue> DataSample { get; }

        public bool HasMoreRows { get; }
    }
}
