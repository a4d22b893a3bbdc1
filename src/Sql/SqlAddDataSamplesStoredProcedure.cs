/*
 * Builds one SqlDataRecord per data sample, the record type SqlClient accepts for table-valued
 * parameters, for a stored procedure named AddDataSample followed by the table set's
 * ValueTypeName. The constructor declares the columns in a fixed order through AddMetadata and
 * keeps each column's ordinal. The first ToRecord call freezes the column list into an array that
 * every later record shares. The virtual ToRecord then fills the fields by those ordinals; derived
 * types can append columns with AddMetadata and override it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient.Server;
using FendaVia.Em2s.TimeSeries.DataSamples;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    internal class SqlAddDataSamplesStoredProcedure
    {
        private readonly string                    name;
        /// <summary>
        /// Snapshot of recordMetadataList, built on the first ToRecord call and shared by every
        /// record created afterwards.
        /// </summary>
        private          SqlMetaData[]             recordMetadata;
        private readonly IList<SqlMetaData>        recordMetadataList;
        /// <summary>
        /// Each position field holds the ordinal that AddMetadata returned for its column.
        /// </summary>
        private readonly int                       timePosition;
        private readonly int                       updatedTimePosition;
        private readonly int                       statusPosition;
        private readonly int                       valuePosition;
        private readonly int                       qualityPosition;
        private readonly int                       isIgnoredPosition;
        private readonly int                       isValidPosition;
        private readonly int                       tagsPosition;

        public SqlAddDataSamplesStoredProcedure(ISqlDataSampleTableSetDescription tables, SqlDataSampleTableDescription table)
                : this(tables, table, $"AddDataSample{tables.ValueTypeName}")
        {
            ValidationHelper.IsNotNull(tables, nameof(tables));
            ValidationHelper.IsNotNull(table,  nameof(table));
        }

        protected SqlAddDataSamplesStoredProcedure(ISqlDataSampleTableSetDescription tables, SqlDataSampleTableDescription table, string name)
        {
            ValidationHelper.IsNotNull(tables, nameof(tables));
            ValidationHelper.IsNotNull(table, nameof(table));
            ValidationHelper.IsNotNullOrWhiteSpace(name, nameof(name));

            this.name = name;

            // The call order fixes the ordinals: time 0, updated time 1, status 2, value 3,
            // quality 4, is-ignored 5, is-valid 6, tags 7.
            recordMetadataList  = new List<SqlMetaData>();
            timePosition        = AddMetadata(table.TimeColumn,        SqlDbType.DateTime2);
            updatedTimePosition = AddMetadata(table.UpdatedTimeColumn, SqlDbType.DateTime2);
            statusPosition      = AddMetadata(table.StatusColumn,      SqlDbType.TinyInt);
            // The value column's SQL type and maximum length come from the table set, so they
            // change with the value type.
            valuePosition       = AddMetadata(table.ValueColumn,       tables.ValueType, tables.ValueMaxLength);
            qualityPosition     = AddMetadata(table.QualityColumn,     SqlDbType.TinyInt);
            isIgnoredPosition   = AddMetadata(table.IsIgnoredColumn,   SqlDbType.Bit);
            isValidPosition     = AddMetadata(table.IsValidColumn,     SqlDbType.Bit);
            // Tags go into a varchar column of unlimited length as JSON text.
            tagsPosition        = AddMetadata(table.TagsColumn,        SqlDbType.VarChar, SqlMetaData.Max);
        }

        public string Name
        {
            get { return name; }
        }

        public SqlDataRecord ToRecord<TValue>(DataSample<TValue> dataSample, IDataSampleValueConverter<TValue> valueConverter)
        {
            ValidationHelper.IsNotNull(dataSample,   nameof(dataSample));
            ValidationHelper.IsNotNull(valueConverter, nameof(valueConverter));

            // Double-checked locking builds the array once, and later calls skip the lock. Columns
            // added before the first call are included.
            if (recordMetadata == null)
            {
                lock (recordMetadataList)
                {
                    if (recordMetadata == null)
                    {
                        recordMetadata = recordMetadataList.ToArray();
                    }
                }
            }

            // Each sample gets a new record that shares the same metadata array.
            var result = new SqlDataRecord(recordMetadata);

            ToRecord(result, dataSample, valueConverter);

            return result;
        }

        public virtual void ToRecord<TValue>(SqlDataRecord record, DataSample<TValue> dataSample, IDataSampleValueConverter<TValue> valueConverter)
        {
            ValidationHelper.IsNotNull(record,       nameof(record));
            ValidationHelper.IsNotNull(dataSample,    nameof(dataSample));
            ValidationHelper.IsNotNull(valueConverter, nameof(valueConverter));

            record.SetDateTime(timePosition,        dataSample.Time);
            record.SetDateTime(updatedTimePosition, dataSample.UpdatedTime);
            // Only the status's Priority byte is stored.
            record.SetByte(statusPosition,          dataSample.Status.Priority);

            // A missing sample stores DB null, and its Value is not passed to the converter.
            if (dataSample.IsMissing)
            {
                record.SetDBNull(valuePosition);
            }
            else
            {
                var convertedValue = valueConverter.ConvertTo(dataSample.Value);

                record.SetValue(valuePosition, convertedValue);
            }

            // Convert.ToByte throws if the quality value does not fit in a byte.
            record.SetByte(qualityPosition,   Convert.ToByte(dataSample.Quality, CultureInfo.InvariantCulture));
            record.SetBoolean(isIgnoredPosition, dataSample.IsIgnored);
            record.SetBoolean(isValidPosition,   dataSample.IsValid);

            // An empty tag collection is stored as NULL rather than as serialized empty JSON.
            if (dataSample.Tags.Count == 0)
            {
                record.SetDBNull(tagsPosition);
            }
            else
            {
                var tagsJson = SqlJsonDataSampleTagSerializer.Serialize(dataSample.Tags);

                record.SetString(tagsPosition, tagsJson);
            }
        }

        /// <summary>
        /// Appends a column and returns its zero-based ordinal; for example, the ninth call returns
        /// 8. Without a length the fixed-size SqlMetaData constructor is used, and with one the
        /// length overload is used, where SqlMetaData.Max means unlimited.
        /// </summary>
        protected int AddMetadata(string name, SqlDbType type, long? maxLength = null)
        {
            ValidationHelper.IsNotNullOrWhiteSpace(name, nameof(name));
            ValidationHelper.IsDefined(type, nameof(type));

            if (maxLength == null)
            {
                recordMetadataList.Add(new SqlMetaData(name, type));
            }
            else
            {
                recordMetadataList.Add(new SqlMetaData(name, type, maxLength.Value));
            }

            return recordMetadataList.Count - 1;
        }
    }
}
