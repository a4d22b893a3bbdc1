/*
 * Turns rows of a DbDataReader into data samples for one value type and holds the table and
 * stored-procedure names used for them. Each name is a base name plus the table set's value type
 * name. ReadDataSampleAsync reads the fixed sample columns from the current row. Depending on the
 * query, it then reads a JSON tag column and a block of per-status record columns. When records
 * are requested it keeps advancing the reader while rows share one time, so a single sample can
 * span several rows. The nested status-record description parses its rows through this same method
 * under its own table name.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s.Diagnostics;
using FendaVia.Em2s.TimeSeries.DataSamples;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Defines the database environment of a <see cref="DataSample{TValue}"/> instance.
/// </summary>
internal class SqlDataSampleTableDescription : SqlDataSampleTableDescriptionBase
{
    private readonly SqlAddDataSamplesStoredProcedure addStoredProcedure;

    private readonly SqlDataSampleStatusRecordTableDescription recordByStatus;

    private readonly string deleteDataSampleRecordStoredProcedureName;

    public SqlDataSampleTableDescription(ISqlDataSampleTableSetDescription tables)
        : this(tables, "TimeSeriesDataSample")
    {
        ValidationHelper.IsNotNull(tables, nameof(tables));
    }

    /// <summary>
    /// With the public constructor's base name and the Double table set, Name becomes
    /// TimeSeriesDataSampleDouble, the record table TimeSeriesDataSampleStatusRecordDouble and the
    /// delete procedure DeleteDataSampleRecordsDouble.
    /// </summary>
    protected SqlDataSampleTableDescription(ISqlDataSampleTableSetDescription tables, string name)
        : base(name + tables.ValueTypeName)
    {
        ValidationHelper.IsNotNull(tables, nameof(tables));
        ValidationHelper.IsNotNullOrWhiteSpace(name, nameof(name));

        // This runs before recordByStatus and the delete procedure name are assigned, so both are
        // still null while the procedure object is being created.
        this.addStoredProcedure = this.CreateStoredProcedure(tables);
        this.recordByStatus = new SqlDataSampleStatusRecordTableDescription(this, name + "StatusRecord" + tables.ValueTypeName);
        this.deleteDataSampleRecordStoredProcedureName = name.Replace("TimeSeries", "Delete") + "Records" + tables.ValueTypeName;
    }

    public string DeleteDataSampleRecordStoredProcedureName => this.deleteDataSampleRecordStoredProcedureName;

    public SqlDataSampleTableDescriptionBase RecordByStatus => this.recordByStatus;

    public SqlAddDataSamplesStoredProcedure AddStoredProcedure => this.addStoredProcedure;

    /// <inheritdoc/>
    public override async Task<SqlDataSampleReaderResult<TValue>> ReadDataSampleAsync<TValue>(DbDataReader reader, IDataSampleValueConverter<TValue> valueConverter, TimeSeriesQueryBase query, CancellationToken cancellationToken)
    {
        ValidationHelper.IsNotNull(reader, nameof(reader));
        // HasRows only says the result set is not empty; the caller must already have moved the
        // reader onto the row to parse, because no Read happens before the first column access.
        ValidationHelper.IsTrue<InvalidOperationException>(reader.HasRows, nameof(reader.HasRows));
        ValidationHelper.IsNotNull(query, nameof(query));

        // read data sample
        DateTime time = DateTime.SpecifyKind(reader.GetDateTime(SelectQueryColumns.TimeIndex), DateTimeKind.Utc);
        // Both times are only marked UTC, not converted, so the stored values must already be UTC.
        DateTime updatedTime = DateTime.SpecifyKind(reader.GetDateTime(SelectQueryColumns.UpdatedTimeIndex), DateTimeKind.Utc);

        DataSampleBuilder<TValue> dataSample;
        // A null Value column makes a missing sample that still carries the row's time and update
        // time; otherwise the converter turns the raw column object into TValue.
        if (reader.IsDBNull(SelectQueryColumns.ValueIndex))
        {
            // missing sample
            dataSample = DataSample<TValue>.CreateMissing(time, updatedTime);
        }
        else
        {
            // required sample
            TValue value = valueConverter.ConvertFrom(reader.GetValue(SelectQueryColumns.ValueIndex));
            dataSample = DataSample.Create(time, value);
        }

        // set sample state
        dataSample.WithStatus(DataSampleStatus.FromPriority(reader.GetByte(SelectQueryColumns.StatusIndex)));
        dataSample.WithUpdatedTime(updatedTime);
        dataSample.WithQuality((DataSampleQuality)reader.GetByte(SelectQueryColumns.QualityIndex));
        // A null IsIgnored column counts as not ignored, while IsValid is read with no null check
        // and must hold a value.
        dataSample.WithIgnoredState(!reader.IsDBNull(SelectQueryColumns.IsIgnoredIndex) ? reader.GetBoolean(SelectQueryColumns.IsIgnoredIndex) : false);
        dataSample.WithValidity(reader.GetBoolean(SelectQueryColumns.IsValidIndex));

        // read sample tags
        int offset = SelectQueryColumns.IsValidIndex;
        // Columns after IsValid shift with the query: offset starts at 6, a tags column takes
        // ordinal 7 only when IncludeTags is set, and the record block starts right after it, at 8
        // with tags or 7 without.
        if (query.IncludeTags)
        {
            ReadTags(reader, ++offset, dataSample.Tags);
        }

        // read sample record status
        bool hasRow;
        // Relative to its first ordinal, the record block holds updated time, status priority,
        // value, quality, ignored, valid and, when requested, tags; with tags that is ordinals 8
        // to 14. A null first column means the row has no record, so only the reader is advanced.
        if (query.IncludeRecordByStatus)
        {
            // try to read the record-by-status sample -if any-
            if (!reader.IsDBNull(++offset))
            {
                // read all records by statuses
                do
                {
                    // Each row with the sample's time adds one record; the sample columns of the
                    // later rows are not read again, and only their record block is used.
                    DataSampleStatus status = DataSampleStatus.FromPriority(reader.GetByte(offset + 1));
                    DataSampleRecordBuilder<TValue> record;
                    if (reader.IsDBNull(offset + 2))
                    {
                        // missing record
                        record = dataSample.RecordByStatus.SetMissing(status);
                    }
                    else
                    {
                        // required record
                        TValue value = valueConverter.ConvertFrom(reader.GetValue(offset + 2));

                        record = dataSample.RecordByStatus.Set(status, value);
                    }

                    // set record state
                    record.WithUpdatedTime(DateTime.SpecifyKind(reader.GetDateTime(offset), DateTimeKind.Utc));
                    record.WithQuality((DataSampleQuality)reader.GetByte(offset + 3));
                    record.WithIgnoredState(reader.GetBoolean(offset + 4));
                    record.WithValidity(reader.GetBoolean(offset + 5));

                    // read record tags
                    if (query.IncludeTags)
                    {
                        ReadTags(reader, offset + 6, record.Tags);
                    }

                    // The loop stops at the end of the data or on the first row with another time;
                    // that row has not been parsed yet, and hasRow tells the caller whether it
                    // exists so it can be passed straight back here without another Read.
                    hasRow = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);

                    if (!hasRow)
                    {
                        break;
                    }
                }
                while (DateTime.SpecifyKind(reader.GetDateTime(SelectQueryColumns.TimeIndex), DateTimeKind.Utc) == time);
            }
            else
            {
                // means that all records-by-status are found "missing" and hence we have found no record, we go to the next row
                hasRow = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            hasRow = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }

        return new SqlDataSampleReaderResult<TValue>((DataSample<TValue>)dataSample, hasRow);
    }

    /// <summary>
    /// Because the constructor calls this, an override runs before any derived constructor body and
    /// can rely only on tables and on the base name already set.
    /// </summary>
    protected virtual SqlAddDataSamplesStoredProcedure CreateStoredProcedure(ISqlDataSampleTableSetDescription tables)
    {
        ValidationHelper.IsNotNull(tables, nameof(tables));

        return new SqlAddDataSamplesStoredProcedure(tables, this);
    }

    /// <summary>
    /// A null tags column leaves the builder's tags unchanged; otherwise the text is parsed as the
    /// array of name and value pairs that SqlJsonDataSampleTagSerializer writes.
    /// </summary>
    private static void ReadTags(DbDataReader reader, int ordinal, DataSampleTagCollectionBuilder tags)
    {
        if (!reader.IsDBNull(ordinal))
        {
            SqlJsonDataSampleTagSerializer.Deserialize(reader.GetString(ordinal), tags);
        }
    }

    private sealed class SqlDataSampleStatusRecordTableDescription : SqlDataSampleTableDescriptionBase
    {
        private readonly SqlDataSampleTableDescription table;

        public SqlDataSampleStatusRecordTableDescription(SqlDataSampleTableDescription table, string name) : base(name)
        {
            ValidationHelper.IsNotNull(table, nameof(table));
            ValidationHelper.IsNotNullOrWhiteSpace(name, nameof(name));

            this.table = table;
        }

        public override async Task<SqlDataSampleReaderResult<TValue>> ReadDataSampleAsync<TValue>(DbDataReader reader, IDataSampleValueConverter<TValue> valueConverter, TimeSeriesQueryBase query, CancellationToken cancellationToken)
        {
            ValidationHelper.IsNotNull(reader, nameof(reader));
            ValidationHelper.IsTrue<InvalidOperationException>(reader.HasRows, nameof(reader.HasRows));
            ValidationHelper.IsNotNull(query, nameof(query));

            // Parsing is handed to the owning table, so selects on the record table must return
            // the same column order as the sample table; only Name differs.
            return await this.table.ReadDataSampleAsync(reader, valueConverter, query, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Provides the columns read by SQL select queries pertaining to samples of this class.
    /// </summary>
    /// <remarks>This class cannot be inherited.</remarks>
    private static class SelectQueryColumns
    {
        public const int TimeIndex = 0;

        public const int UpdatedTimeIndex = 1;

        public const int StatusIndex = 2;

        public const int ValueIndex = 3;

        public const int QualityIndex = 4;

        public const int IsIgnoredIndex = 5;

        public const int IsValidIndex = 6;
    }
}
