using System;
using System.Data;
using FendaVia.Em2s.Data;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Represents a SQL time series instance.
    /// </summary>
    internal sealed class SqlTimeSeriesInstance : ITimeSeriesProperties
    {
        #region Fields

        private readonly int id;
        private DateTime? lastComputeTime;
        private DateTime? lockTime;
        private DateTime? firstDataSampleTime;
        private DateTime? lastDataSampleTime;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="SqlTimeSeriesInstance"/>.
        /// </summary>
        ///
        /// <param name="id">
        /// The time series identity.
        /// </param>
        public SqlTimeSeriesInstance(int id)
        {
            // Only ids accepted by IsValidId can be stored. The id is read-only afterwards.
            ValidationHelper.IsValidId(id, nameof(id));
            this.id = id;
        }

        #endregion

        #region ITimeSeriesProperties Members

        /// <summary>
        /// Gets or sets the time of the earliest time series data sample.
        /// </summary>
        ///
        /// <value>
        /// Time of the earliest time series data sample. It is <see langword="null"/> if the time series contains
        /// no data sample.
        /// </value>
        public DateTime? FirstDataSampleTime
        {
            get
            {
                return firstDataSampleTime;
            }

            set
            {
                // Every time setter requires UTC with no milliseconds. Values read from the
                // database must meet this too, or FromRecord throws.
                ValidationHelper.IsUtcDateTime(value, nameof(value));
                ValidationHelper.HasNoMillisecond(value, nameof(value));
                firstDataSampleTime = value;
            }
        }

        /// <summary>
        /// Gets the time series unique identity.
        /// </summary>
        ///
        /// <value>
        /// The time series unique identity.
        /// </value>
        public int Id => id;

        /// <summary>
        /// Gets or sets the time when the time series data has been last computed.
        /// </summary>
        ///
        /// <value>
        /// The time when the time series data has been last computed.
        /// </value>
        public DateTime? LastComputeTime
        {
            get
            {
                return lastComputeTime;
            }

            set
            {
                ValidationHelper.IsUtcDateTime(value, nameof(value));
                ValidationHelper.HasNoMillisecond(value, nameof(value));
                lastComputeTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the time at which the time series has been locked.
        /// </summary>
        ///
        /// <value>
        /// The time at which the time series has been locked. This property returns <see langword="null"/> if the time series is not
        /// locked.
        /// </value>
        public DateTime? LockTime
        {
            get
            {
                return lockTime;
            }

            set
            {
                ValidationHelper.IsUtcDateTime(value, nameof(value));
                ValidationHelper.HasNoMillisecond(value, nameof(value));
                lockTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the time of the latest time series data sample.
        /// </summary>
        ///
        /// <value>
        /// Time of the latest time series data sample. It is <see langword="null"/> if the time series contains
        /// no data sample.
        /// </value>
        public DateTime? LastDataSampleTime
        {
            get
            {
                return lastDataSampleTime;
            }

            set
            {
                ValidationHelper.IsUtcDateTime(value, nameof(value));
                ValidationHelper.HasNoMillisecond(value, nameof(value));
                lastDataSampleTime = value;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Reads data from the specified <see cref="IDataRecord"/> and returns a corresponding
        /// <see cref="SqlTimeSeriesInstance"/>.
        /// </summary>
        ///
        /// <param name="record">
        /// The <see cref="IDataRecord"/> allowing to get data.
        /// </param>
        /// <returns>
        /// A <see cref="SqlTimeSeriesInstance"/> containing data read from the specified <see cref="IDataRecord"/>.
        /// </returns>
        public static SqlTimeSeriesInstance FromRecord(IDataRecord record)
        {
            ValidationHelper.IsNotNull(record, nameof(record));
            // Exactly six columns, in the order written by
            // SqlSelectTimeSeriesInstanceQueryBuilder. Column 0 (time series id) is read by the
            // caller, not here.
            ValidationHelper.IsTrue<ArgumentOutOfRangeException>(record.FieldCount == 6, nameof(record.FieldCount));

            return new SqlTimeSeriesInstance(record.GetInt32(1))
            {
                LastComputeTime = DateTimeHelper.SpecifyKind(record.GetDateTimeNull(2), DateTimeKind.Utc),
                FirstDataSampleTime = DateTimeHelper.SpecifyKind(record.GetDateTimeNull(3), DateTimeKind.Utc),
                LastDataSampleTime = DateTimeHelper.SpecifyKind(record.GetDateTimeNull(4), DateTimeKind.Utc),
                LockTime = DateTimeHelper.SpecifyKind(record.GetDateTimeNull(5), DateTimeKind.Utc)
            };
        }
        #endregion
    }
}
