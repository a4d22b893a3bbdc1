/*
 * Creates and owns the performance counters for three query kinds: instant, interval and saving
 * queries. Each kind gets three counters built from static descriptions: a per-second rate count,
 * an average base and an average timer. The constructor then wraps each kind's timer and base in
 * an AveragePerformanceCounter, which callers receive through the AverageTimePerSecond properties.
 * The descriptions take their category, names and help text from SqlTimeSeriesResources when this
 * type's static fields are initialized. All counters are created in the constructor, read through
 * getters that throw once Dispose has run, and released together by Dispose.
 */
using System;

using FendaVia.Em2s.Diagnostics;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Implements IDisposable directly on a sealed class, so no virtual Dispose(bool) is needed. A
    /// caller that took a counter from a getter must stop using it after Dispose, because Dispose
    /// releases that same object.
    /// </summary>
    internal sealed class SqlTimeSeriesRepositoryPerformanceCounters
        : IDisposable
    {
        /// <summary>
        /// All nine descriptions share one category. This one uses RateOfCountsPerSecond32, so the
        /// displayed value is increments per second between two samples rather than a running
        /// total.
        /// </summary>
        private static readonly PerformanceCounterDescription instantQueriesCountDescription =
            new PerformanceCounterDescription(
                SqlTimeSeriesResources.TimeSeriesPerformanceCounterCategoryName,
                SqlTimeSeriesResources.InstantQueriesCountPerformanceCounterName,
                SqlTimeSeriesResources.InstantQueriesCountPerformanceCounterHelp,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32);

        /// <summary>
        /// AverageBase is the denominator of an AverageTimer32 counter. Each completed operation
        /// adds one here, and the reported average is the timer's change divided by this base's
        /// change. Example: a timer change worth 0.6 s over a base change of 3 gives 0.2 s per
        /// query.
        /// </summary>
        private static readonly PerformanceCounterDescription instantQueriesAverageBaseDescription =
            new PerformanceCounterDescription(
                SqlTimeSeriesResources.TimeSeriesPerformanceCounterCategoryName,
                SqlTimeSeriesResources.InstantQueriesAverageBasePerformanceCounterName,
                SqlTimeSeriesResources.InstantQueriesAverageBasePerformanceCounterHelp,
                System.Diagnostics.PerformanceCounterType.AverageBase);

        /// <summary>
        /// AverageTimer32 accumulates elapsed ticks and means nothing without the base above. The
        /// constructor pairs the two through AveragePerformanceCounter.
        /// </summary>
        private static readonly PerformanceCounterDescription instantQueriesAverageTimeDescription =
            new PerformanceCounterDescription(
                SqlTimeSeriesResources.TimeSeriesPerformanceCounterCategoryName,
                SqlTimeSeriesResources.InstantQueriesAverageTimePerformanceCounterName,
                SqlTimeSeriesResources.InstantQueriesAverageTimePerformanceCounterHelp,
                System.Diagnostics.PerformanceCounterType.AverageTimer32);

        /// <summary>
        /// Interval queries repeat the count, base and timer pattern of the instant descriptions,
        /// with their own resource names and help text.
        /// </summary>
        private static readonly PerformanceCounterDescription intervalQueriesCountDescription =
            new PerformanceCounterDescription(
                SqlTimeSeriesResources.TimeSeriesPerformanceCounterCategoryName,
                SqlTimeSeriesResources.IntervalQueriesCountPerformanceCounterName,
                SqlTimeSeriesResources.IntervalQueriesCountPerformanceCounterHelp,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32);

        private static readonly PerformanceCounterDescription intervalQueriesAverageBaseDescription =
            new PerformanceCounterDescription(
                SqlTimeSeriesResources.TimeSeriesPerformanceCounterCategoryName,
                SqlTimeSeriesResources.IntervalQueriesAverageBasePerformanceCounterName,
                SqlTimeSeriesResources.IntervalQueriesAverageBasePerformanceCounterHelp,
                System.Diagnostics.PerformanceCounterType.AverageBase);

        private static readonly PerformanceCounterDescription intervalQueriesAverageTimeDescription =
            new PerformanceCounterDescription(
                SqlTimeSeriesResources.TimeSeriesPerformanceCounterCategoryName,
                SqlTimeSeriesResources.IntervalQueriesAverageTimePerformanceCounterName,
                SqlTimeSeriesResources.IntervalQueriesAverageTimePerformanceCounterHelp,
                System.Diagnostics.PerformanceCounterType.AverageTimer32);

        /// <summary>
        /// The saving-query triple follows the same pattern. It is the last of the nine
        /// descriptions, and each of the nine is also exposed through a static Description property
        /// that needs no instance.
        /// </summary>
        private static readonly PerformanceCounterDescription savingQueriesCountDescription =
            new PerformanceCounterDescription(
                SqlTimeSeriesResources.TimeSeriesPerformanceCounterCategoryName,
                SqlTimeSeriesResources.SavingQueriesCountPerformanceCounterName,
                SqlTimeSeriesResources.SavingQueriesCountPerformanceCounterHelp,
                System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32);

        private static readonly PerformanceCounterDescription savingQueriesAverageBaseDescription =
            new PerformanceCounterDescription(
                SqlTimeSeriesResources.TimeSeriesPerformanceCounterCategoryName,
                SqlTimeSeriesResources.SavingQueriesAverageBasePerformanceCounterName,
                SqlTimeSeriesResources.SavingQueriesAverageBasePerformanceCounterHelp,
                System.Diagnostics.PerformanceCounterType.AverageBase);

        private static readonly PerformanceCounterDescription savingQueriesAverageTimeDescription =
            new PerformanceCounterDescription(
                SqlTimeSeriesResources.TimeSeriesPerformanceCounterCategoryName,
                SqlTimeSeriesResources.SavingQueriesAverageTimePerformanceCounterName,
                SqlTimeSeriesResources.SavingQueriesAverageTimePerformanceCounterHelp,
                System.Diagnostics.PerformanceCounterType.AverageTimer32);

        /// <summary>
        /// Holds the raw counters returned by PerformanceCounterHelper.Create. The three count
        /// fields are exposed directly, while each base and timer field is reachable only through
        /// its kind's AverageTimePerSecond wrapper.
        /// </summary>
        private IPerformanceCounter instantQueriesCount;

        private IPerformanceCounter instantQueriesAverageBase;

        private IPerformanceCounter instantQueriesAverageTime;

        /// <summary>
        /// Built in the constructor from instantQueriesAverageTime and instantQueriesAverageBase,
        /// so those two fields must be assigned before this one.
        /// </summary>
        private IPerformanceCounter instantQueriesAverageTimePerSecond;

        private IPerformanceCounter intervalQueriesCount;

        private IPerformanceCounter intervalQueriesAverageBase;

        private IPerformanceCounter intervalQueriesAverageTime;

        private IPerformanceCounter intervalQueriesAverageTimePerSecond;

        private IPerformanceCounter savingQueriesCount;

        private IPerformanceCounter savingQueriesAverageBase;

        private IPerformanceCounter savingQueriesAverageTime;

        private IPerformanceCounter savingQueriesAverageTimePerSecond;

        /// <summary>
        /// Set only by Dispose. CheckObjectState reads it, so every public instance getter fails
        /// after disposal.
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        /// Creates every counter eagerly, so a failing Create call surfaces here rather than on
        /// first use. Within each kind, the base and timer are created before the
        /// AveragePerformanceCounter that combines them. Moving a wrapper above its inputs would
        /// pass it null fields.
        /// </summary>
        public SqlTimeSeriesRepositoryPerformanceCounters(
            ISiteApplicationInstance application)
        {
            // Rejects a null application before any counter is created, since every Create call
            // below receives it.
            ValidationHelper.IsNotNull(application, "application");

            this.instantQueriesCount =
                PerformanceCounterHelper.Create(
                    application,
                    instantQueriesCountDescription);

            this.instantQueriesAverageBase =
                PerformanceCounterHelper.Create(
                    application,
                    instantQueriesAverageBaseDescription);

            this.instantQueriesAverageTime =
                PerformanceCounterHelper.Create(
                    application,
                    instantQueriesAverageTimeDescription);

            // Combines the timer and base assigned just above. Callers get this object from the
            // getter, never the two raw counters.
            this.instantQueriesAverageTimePerSecond =
                new AveragePerformanceCounter(
                    this.instantQueriesAverageTime,
                    this.instantQueriesAverageBase);

            this.intervalQueriesCount =
                PerformanceCounterHelper.Create(
                    application,
                    intervalQueriesCountDescription);

            this.intervalQueriesAverageBase =
                PerformanceCounterHelper.Create(
                    application,
                    intervalQueriesAverageBaseDescription);

            this.intervalQueriesAverageTime =
               PerformanceCounterHelper.Create(
                    application,
                    intervalQueriesAverageTimeDescription);

            // Same pairing for interval queries, again after both of its inputs exist.
            this.intervalQueriesAverageTimePerSecond =
                new AveragePerformanceCounter(
                    this.intervalQueriesAverageTime,
                    this.intervalQueriesAverageBase);

            this.savingQueriesCount =
                PerformanceCounterHelper.Create(
                    application,
                    savingQueriesCountDescription);

            this.savingQueriesAverageBase =
                PerformanceCounterHelper.Create(
                    application,
                    savingQueriesAverageBaseDescription);

            this.savingQueriesAverageTime =
                PerformanceCounterHelper.Create(
                    application,
                    savingQueriesAverageTimeDescription);

            // Same pairing for saving queries, completing the three wrappers.
            this.savingQueriesAverageTimePerSecond =
                new AveragePerformanceCounter(
                    this.savingQueriesAverageTime,
                    this.savingQueriesAverageBase);
        }

        /// <summary>
        /// InstantQueriesCount
        /// </summary>
        public static PerformanceCounterDescription InstantQueriesCountDescription => instantQueriesCountDescription;

        /// <summary>
        /// InstantQueriesAverageBase
        /// </summary>
        public static PerformanceCounterDescription InstantQueriesAverageBaseDescription => instantQueriesAverageBaseDescription;

        /// <summary>
        /// InstantQueriesAverageTime
        /// </summary>
        public static PerformanceCounterDescription InstantQueriesAverageTimeDescription => instantQueriesAverageTimeDescription;

        /// <summary>
        /// IntervalQueriesCount
        /// </summary>
        public static PerformanceCounterDescription IntervalQueriesCountDescription => intervalQueriesCountDescription;

        /// <summary>
        /// IntervalQueriesAverageBase
        /// </summary>
        public static PerformanceCounterDescription IntervalQueriesAverageBaseDescription => intervalQueriesAverageBaseDescription;

        /// <summary>
        /// IntervalQueriesAverageTime
        /// </summary>
        public static PerformanceCounterDescription IntervalQueriesAverageTimeDescription => intervalQueriesAverageTimeDescription;

        /// <summary>
        /// SavingQueriesCount
        /// </summary>
        public static PerformanceCounterDescription SavingQueriesCountDescription => savingQueriesCountDescription;

        /// <summary>
        /// SavingQueriesAverageBase
        /// </summary>
        public static PerformanceCounterDescription SavingQueriesAverageBaseDescription => savingQueriesAverageBaseDescription;

        /// <summary>
        /// SavingQueriesAverageTime
        /// </summary>
        public static PerformanceCounterDescription SavingQueriesAverageTimeDescription => savingQueriesAverageTimeDescription;

        /// <summary>
        /// InstantQueriesCount
        /// </summary>
        public IPerformanceCounter InstantQueriesCount
        {
            // Every getter calls CheckObjectState first. After Dispose, reading a counter
            // therefore throws ObjectDisposedException instead of returning the null that Dispose
            // stored in the field.
            get
            {
                this.CheckObjectState();

                return this.instantQueriesCount;
            }
        }

        /// <summary>
        /// InstantQueriesAverageTime
        /// </summary>
        public IPerformanceCounter InstantQueriesAverageTimePerSecond
        {
            // Returns the combined timer and base wrapper. The two raw counters behind it have no
            // getter of their own.
            get
            {
                this.CheckObjectState();

                return this.instantQueriesAverageTimePerSecond;
            }
        }

        /// <summary>
        /// IntervalQueriesCount
        /// </summary>
        public IPerformanceCounter IntervalQueriesCount
        {
            get
            {
                this.CheckObjectState();

                return this.intervalQueriesCount;
            }
        }

        /// <summary>
        /// IntervalQueriesAverageTime
        /// </summary>
        public IPerformanceCounter IntervalQueriesAverageTimePerSecond
        {
            get
            {
                this.CheckObjectState();

                return this.intervalQueriesAverageTimePerSecond;
            }
        }

        /// <summary>
        /// SavingQueriesCount
        /// </summary>
        public IPerformanceCounter SavingQueriesCount
        {
            get
            {
                this.CheckObjectState();

                return this.savingQueriesCount;
            }
        }

        /// <summary>
        /// SavingQueriesAverageTime
        /// </summary>
        public IPerformanceCounter SavingQueriesAverageTimePerSecond
        {
            // The last of the six instance getters; like the others, it is guarded by the disposed
            // check.
            get
            {
                this.CheckObjectState();

                return this.savingQueriesAverageTimePerSecond;
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
        /// </summary>
        public void Dispose()
        {
            // Releases all twelve counter fields in declaration order and sets each field to null
            // after its Dispose. A second Dispose call skips the fields already released.
            try
            {
                if (this.instantQueriesCount != null)
                {
                    this.instantQueriesCount.Dispose();
                    this.instantQueriesCount = null;
                }

                if (this.instantQueriesAverageBase != null)
                {
                    this.instantQueriesAverageBase.Dispose();
                    this.instantQueriesAverageBase = null;
                }

                if (this.instantQueriesAverageTime != null)
                {
                    this.instantQueriesAverageTime.Dispose();
                    this.instantQueriesAverageTime = null;
                }

                // Each wrapper is disposed after the timer and base it was built from, which are
                // already released at this point.
                if (this.instantQueriesAverageTimePerSecond != null)
                {
                    this.instantQueriesAverageTimePerSecond.Dispose();
                    this.instantQueriesAverageTimePerSecond = null;
                }

                if (this.intervalQueriesCount != null)
                {
                    this.intervalQueriesCount.Dispose();
                    this.intervalQueriesCount = null;
                }

                if (this.intervalQueriesAverageBase != null)
                {
                    this.intervalQueriesAverageBase.Dispose();
                    this.intervalQueriesAverageBase = null;
                }

                if (this.intervalQueriesAverageTime != null)
                {
                    this.intervalQueriesAverageTime.Dispose();
                    this.intervalQueriesAverageTime = null;
                }

                if (this.intervalQueriesAverageTimePerSecond != null)
                {
                    this.intervalQueriesAverageTimePerSecond.Dispose();
                    this.intervalQueriesAverageTimePerSecond = null;
                }

                if (this.savingQueriesCount != null)
                {
                    this.savingQueriesCount.Dispose();
                    this.savingQueriesCount = null;
                }

                if (this.savingQueriesAverageBase != null)
                {
                    this.savingQueriesAverageBase.Dispose();
                    this.savingQueriesAverageBase = null;
                }

                if (this.savingQueriesAverageTime != null)
                {
                    this.savingQueriesAverageTime.Dispose();
                    this.savingQueriesAverageTime = null;
                }

                if (this.savingQueriesAverageTimePerSecond != null)
                {
                    this.savingQueriesAverageTimePerSecond.Dispose();
                    this.savingQueriesAverageTimePerSecond = null;
                }
            }
            finally
            {
                // Runs even if one of the Dispose calls throws, so the object is still marked
                // disposed and the getters reject further use. Fields after the failing one keep
                // their counters, and a later Dispose call would try them again.
                this.isDisposed = true;
            }
        }

        /// <summary>
        /// Shared guard for all instance getters. The exception carries the runtime type's full
        /// name.
        /// </summary>
        private void CheckObjectState()
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
        }
    }
}
