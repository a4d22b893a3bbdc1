using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Represents a SQL time series data container repository.
    /// </summary>
    public sealed class SqlTimeSeriesDataContainerRepository : ITimeSeriesDataContainerRepository
    {
        #region Fields

        private readonly IOptions<SqlTimeSeriesDataContainerRepositoryOptions> options;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="SqlTimeSeriesDataContainerRepository"/>.
        /// </summary>
        ///
        /// <param name="options">
        /// A <see cref="IOptions{SqlTimeSeriesDataContainerRepositoryOptions}"/> allowing to get
        /// the options used to configure this repository.
        /// </param>
        public SqlTimeSeriesDataContainerRepository(IOptions<SqlTimeSeriesDataContainerRepositoryOptions> options)
        {
            ValidationHelper.IsNotNull(options, nameof(options));
            this.options = options;

            // Fails at construction rather than on first query. Null, empty and whitespace-only
            // strings are all rejected.
            if (string.IsNullOrWhiteSpace(this.options.Value.ConnectionString))
            {
                throw new InvalidOperationException(StringHelper.FormatCurrentCulture(SqlTimeSeriesResources.NoConnectionString, GetType().Name));
            }

            // The database schema version is checked once here, so a mismatched database fails
            // when the repository is created.
            SqlTimeSeriesRepositoryDatabase.CheckRequiredDatabaseVersion(SqlClientFactory.Instance, this.options.Value.ConnectionString, this);
        }

        #endregion

        #region ITimeSeriesDataContainerRepository Members

        /// <summary>
        /// Finds time series data containers satisfying the specified criteria.
        /// </summary>
        ///
        /// <param name="criteria">
        /// A <see cref="TimeSeriesDataContainerCriteria"/> containing criteria used to find time series data containers.
        /// </param>
        ///
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> which can be used to report cancellation of this action.
        /// </param>
        public async Task<IReadOnlyList<ITimeSeriesDataContainerInfo>> FindAsync(TimeSeriesDataContainerCriteria criteria, CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(criteria, nameof(criteria));
            // A new context for each call, disposed at the end, so no tracked state is shared
            // between calls.
            using var context = new SqlTimeSeriesDataContainerRepositoryContext(options.Value.ConnectionString);
            var dataContainers = context.Containers.AsQueryable();

            // A null name means no name filter, so all containers are returned.
            if (criteria.Name != null)
            {
                dataContainers = dataContainers.Where(container => container.Name == criteria.Name);
            }

            // Ordered by Id so that results come back in a stable order.
            return await dataContainers.OrderBy(container => container.Id)
                .ToArrayAsync(cancellationToken);
        }

        /// <summary>
        /// Saves the specified time series data container.
        /// </summary>
        ///
        /// <param name="dataContainer">
        /// The <see cref="ITimeSeriesDataContainerInfo"/> representing the time series container to save.
        /// </param>
        ///
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> which can be used to report cancellation of this action.
        /// </param>
        /// <returns>
        /// The ID of the time series container.
        /// </returns>
        public async Task<int> SaveAsync(ITimeSeriesDataContainerInfo dataContainer, CancellationToken cancellationToken = default)
        {
            ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
            using var context = new SqlTimeSeriesDataContainerRepositoryContext(options.Value.ConnectionString);
            SqlTimeSeriesDataContainer dbContainer;

            // A container without an Id is inserted. One with an Id must already exist, otherwise
            // a not-found exception is thrown and nothing is created.
            if (!dataContainer.Id.HasValue)
            {
                dbContainer = new SqlTimeSeriesDataContainer
                {
                    Name = dataContainer.Name
                };

                context.Add(dbContainer);
            }
            else
            {
                dbContainer = await context.Containers.SingleOrDefaultAsync(c => c.Id == dataContainer.Id, cancellationToken);

                if (dbContainer == null)
                {
                    throw new TimeSeriesDataContainerNotFoundException(StringHelper.FormatCurrentUICulture(SqlTimeSeriesResources.NoTimeSeriesDataContainerHasBeenFound, dataContainer.Id));
                }

                dbContainer.Name = dataContainer.Name;
            }

            await context.SaveChangesAsync(cancellationToken);
            // After SaveChangesAsync the identity value produced by the database has been written
            // back into Id, so it is non-null here for both the insert and the update path.
            return dbContainer.Id!.Value;
        }
        #endregion
    }
}
