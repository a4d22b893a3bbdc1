/*
 * Builds a database command that updates one time-series instance row: it sets the row's last
 * compute time and lock time and filters on its id. The static Build validates its inputs and
 * creates a single-use instance holding a SqlUpdateCommandBuilder for the instance table. It then
 * fills that builder's values and where clause and turns the result into a DbCommand for the given
 * provider.
 */
using System.Data.Common;

using FendaVia.Em2s.Data.Sql;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    internal sealed class SqlUpdateTimeSeriesInstanceCommandBuilder
    {
        private readonly SqlUpdateCommandBuilder commandBuilder;

        /// <summary>
        /// Private, so each builder is created and used once through the static Build, never reused
        /// across updates.
        /// </summary>
        private SqlUpdateTimeSeriesInstanceCommandBuilder()
        {
            this.commandBuilder = new SqlUpdateCommandBuilder(SqlTimeSeriesInstanceDescription.Instance.Name);
        }

        public static DbCommand Build(
            DbProviderFactory provider,
            int instanceId,
            ITimeSeriesPersistableProperties properties)
        {
            ValidationHelper.IsNotNull(provider, "provider");
            ValidationHelper.IsValidId(instanceId, "instanceId");
            ValidationHelper.IsNotNull(properties, "properties");

            SqlUpdateTimeSeriesInstanceCommandBuilder commandBuilder =
                new SqlUpdateTimeSeriesInstanceCommandBuilder();

            commandBuilder.Build(instanceId, properties);

            return commandBuilder.commandBuilder.Build(provider);
        }

        private void Build(
            int instanceId,
            ITimeSeriesPersistableProperties properties)
        {
            // Both timestamps are sent as DateTime2, which keeps full precision instead of the
            // coarser DateTime type.
            this.commandBuilder.Values.Add(
                new SqlColumnValue(
                    SqlTimeSeriesInstanceDescription.Instance.LastComputeTimeColumn,
                    System.Data.DbType.DateTime2,
                    properties.LastComputeTime));

            this.commandBuilder.Values.Add(
                new SqlColumnValue(
                    SqlTimeSeriesInstanceDescription.Instance.LockTimeColumn,
                    System.Data.DbType.DateTime2,
                    properties.LockTime));

            // The id is the only filter, so the update touches only rows whose id column equals
            // instanceId; for example, an instanceId of 42 updates only the row with id 42.
            this.commandBuilder.Where.Add(
                new SqlColumnValue(
                    SqlTimeSeriesInstanceDescription.Instance.IdColumn,
                    System.Data.DbType.Int32,
                    instanceId));
        }
    }
}
