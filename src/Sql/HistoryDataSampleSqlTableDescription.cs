using System;
using System.Data.Common;
using FendaVia.Em2s.TimeSeries.DataSamples;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Represents a SQL table that holds information about the history of time series data samples.
    /// </summary>
    public partial class HistoryDataSampleSqlTableDescription
    {
        /// <summary>
        /// An instance that represents a data sample that holds byte array values.
        /// </summary>
        public static readonly HistoryDataSampleSqlTableDescription Binary = new HistoryDataSampleSqlTableDescription("Binary");

        /// <summary>
        /// An instance that represents a data sample that holds double values.
        /// </summary>
        public static readonly HistoryDataSampleSqlTableDescription Double = new HistoryDataSampleSqlTableDescription("Double");

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryDataSampleSqlTableDescription"/> class.
        /// </summary>
        /// <param name="valueTypeName">
        /// The name of the value type.
        /// </param>
        public HistoryDataSampleSqlTableDescription(string valueTypeName)
        {
            // The table name is derived from the value type. For example, "Double" gives
            // "TimeSeriesDataSampleHistoryDouble".
            Name = "TimeSeriesDataSampleHistory" + valueTypeName;
        }

        /// <summary>
        /// Gets the name of the table.
        /// </summary>
        public string Name { get; }        

        /// <summary>
        /// Gets the name of the instance ID column.
        /// </summary>
        public string InstanceIdColumnName => "InstanceId";

        /// <summary>
        /// Gets the index of the value column.
        /// </summary>
        public int ValueColumnIndex => 3;

        /// <summary>
        /// Gets the name of the value column.
        /// </summary>
        public string ValueColumnName => "Value";

        /// <summary>
        /// Gets the index of the time column.
        /// </summary>
        public int TimeColumnIndex => 0;

        /// <summary>
        /// Gets the name of the timestamp column.
        /// </summary>
        public string TimeColumnName => "Time";

        /// <summary>
        /// Gets the index of the updated time column.
        /// </summary>
        public int UpdatedTimeColumnIndex => 1;

        /// <summary>
        /// Gets the name of the updated-timestamp column.
        /// </summary>
        public string UpdatedTimeColumnName => "UpdatedTime";

        /// <summary>
        /// Gets the index of the status column.
        /// </summary>
        public int StatusColumnIndex => 2;
        
        /// <summary>
        /// Gets the name of the priority status column.
        /// </summary>
        public string StatusColumnName => "Status";

        /// <summary>
        /// Gets the index of the quality column.
        /// </summary>
        public int QualityColumnIndex => 4;

        /// <summary>
        /// Gets the name of the quality column.
        /// </summary>
        public string QualityColumnName => "Quality";

        /// <summary>
        /// Gets the index of the validity column.
        /// </summary>
        public int IsValidColumnIndex => 5;

        /// <summary>
        /// Gets the name of the validity column.
        /// </summary>
        public string IsValidColumnName => "IsValid";

        /// <summary>
        /// Gets the index of the ignored column.
        /// </summary>
        public int IsIgnoredColumnIndex => 6;

        /// <summary>
        /// Gets the name of the is-ignored column.
        /// </summary>
        public string IsIgnoredColumnName => "IsIgnored";

        /// <summary>
        /// Gets the index of the tags column.
        /// </summary>
        public int TagsColumnIndex => 7;

        /// <summary>
        /// Gets the name of the tags column.
        /// </summary>
        public string TagsColumnName => "Tags";
        
        /// <summary>
        /// Reads a <see cref="DataSample{TValue}"/> value from an input reader.
        /// </summary>        
        /// <param name="reader">
        /// The <see cref="DbDataReader"/> to read from.
        /// </param>
        /// <param name="converter">
        /// A <see cref="IDataSampleValueConverter{TValue}"/> implementation to use to convert data sample values.
        /// </param>
        /// <param name="query">
        /// The <see cref="TimeSeriesQueryBase"/> instance to use.
        /// </param>
        /// <typeparam name="TValue">
        /// The data sample value type.
        /// </typeparam>
        /// <returns>
        /// The data sample value.
        /// </returns>
        public DataSample<TValue> ReadDataSample<TValue>(DbDataReader reader,
            IDataSampleValueConverter<TValue> converter, TimeSeriesQueryBase query)
        {            
            // All time values should be UTC Kind for comparison and function.        
            var timestampUtc = DateTime.SpecifyKind(reader.GetDateTime(TimeColumnIndex), DateTimeKind.Utc);
            // Both timestamps are marked as UTC without any shift, so the stored values must
            // already be UTC.
            var updatedTimestampUtc = DateTime.SpecifyKind(reader.GetDateTime(UpdatedTimeColumnIndex), DateTimeKind.Utc);
                        
            DataSampleBuilder<TValue> builder;
            
            // A null Value column means a missing sample; such a sample still keeps its time and
            // updated time.
            if (reader.IsDBNull(ValueColumnIndex))
            {
                // Null value in database means missing value
                builder = DataSample<TValue>.CreateMissing(timestampUtc, updatedTimestampUtc);
            }
            else
            {
                // The converter maps the raw provider value to TValue; a non-null value is needed
                // here because nulls are handled above.
                var value = converter.ConvertFrom(reader.GetValue(ValueColumnIndex));
                builder = DataSample.Create(timestampUtc, value);
            }

            // A null IsIgnored column is read as not ignored. Status, Quality and IsValid are read
            // without null checks, so they must be non-null in the row.
            builder.WithStatus(DataSampleStatus.FromPriority(reader.GetByte(StatusColumnIndex)))
                .WithUpdatedTime(updatedTimestampUtc)
                .WithQuality((DataSampleQuality)reader.GetByte(QualityColumnIndex))
                .WithIgnoredState(!reader.IsDBNull(IsIgnoredColumnIndex) && reader.GetBoolean(IsIgnoredColumnIndex))
                .WithValidity(reader.GetBoolean(IsValidColumnIndex));

            // Tags are parsed only when the query asks for them, so queries without tags skip the
            // JSON work. A null Tags column leaves the tag set empty.
            if (query.IncludeTags)
            { 
                if (!reader.IsDBNull(TagsColumnIndex))
                { 
                    SqlJsonDataSampleTagSerializer.Deserialize(reader.GetString(TagsColumnIndex), builder.Tags);
                }               
            }

            return builder.Build();
        }
    }
}
