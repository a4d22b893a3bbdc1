using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s.Diagnostics;
using FendaVia.Em2s.TimeSeries.DataSamples;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Defines the database environment of a <see cref="DataSample{TValue}"/> instance.
/// </summary>
/// <remarks>This class is the base class of any inheriting classes and cannot be instantiated on its own.</remarks>
internal abstract class SqlDataSampleTableDescriptionBase
{
    private readonly string name;

    /// <summary>
    /// Name is the database table name used in generated SQL.
    /// </summary>
    protected SqlDataSampleTableDescriptionBase(string name)
    {
        ValidationHelper.IsNotNullOrWhiteSpace(name, nameof(name));

        this.name = name;
    }

    public string Name => this.name;

    /// <summary>
    /// Column names shared by the sample table and the status record table.
    /// </summary>
    public string TimeColumn => "Time";

    public string UpdatedTimeColumn => "UpdatedTime";

    public string StatusColumn => "Status";

    public string ValueColumn => "Value";

    public string QualityColumn => "Quality";

    public string IsIgnoredColumn => "IsIgnored";

    public string IsValidColumn => "IsValid";

    /// <summary>
    /// Gets the name of the Tags column.
    /// </summary>
    public string TagsColumn => "Tags";

    /// <summary>
    /// Gets the name of the InstanceId column.
    /// </summary>
    public string InstanceIdColumn => "InstanceId";

    public abstract Task<SqlDataSampleReaderResult<TValue>> ReadDataSampleAsync<TValue>(DbDataReader reader, IDataSampleValueConverter<TValue> valueConverter, TimeSeriesQueryBase query, CancellationToken cancellationToken);
}
