/*
 * Appends SQL fragments to a SqlCommandBuilder for time-series sample queries: select-column lists
 * for the sample table and for the RecordByStatus table, and WHERE criteria for the flag,
 * missing-value, status and instance filters. Each method writes straight onto the builder, so the
 * caller's call order decides where each fragment lands. BuildInstanceCriteria writes a bare
 * condition with no leading operator. Every condition written by BuildCommonCriteria starts with
 * AND, so it must follow an existing condition such as that instance criterion. Status parameters
 * are numbered across includes and excludes so that no two share a name.
 */
using System.Collections.Generic;
using System.Data;
using FendaVia.Em2s.Data.Sql;

namespace FendaVia.Em2s.TimeSeries.Sql;

internal static class SqlTimeSeriesQueryBuilderHelper
{
    public const string TimeParameter = "time";
    public const string UpdatedTimeRankAlias = "UpdatedTimeRank";
    private const string UpdatedTimeParameter = "updatedTime";
    private const string InstanceIdParameter = "instanceId";
    private const string StatusParameterFormat = "status{0}";
    private const string IsIgnoredParameter = "isIgnored";
    private const string IsValidParameter = "isValid";
    private const string StatusRecordSuffix = "StatusRecord";

    /// <summary>
    /// Writes the columns, each qualified by tableName, in a fixed order: time, updated time,
    /// status, value, quality, is-ignored and is-valid, then tags when requested. A separator goes
    /// only between columns, so the list never ends with a trailing separator. table.Name is
    /// validated here, but the columns are qualified by tableName.
    /// </summary>
    public static void BuildSelectColumns(SqlCommandBuilder commandBuilder, SqlDataSampleTableDescriptionBase table, TimeSeriesQueryBase query, string tableName)
    {
        ValidationHelper.IsNotNull(commandBuilder, nameof(commandBuilder));
        ValidationHelper.IsNotNull(table, nameof(table));
        ValidationHelper.IsNotNullOrWhiteSpace(table.Name, nameof(table.Name));
        ValidationHelper.IsNotNull(query, nameof(query));
        ValidationHelper.IsNotNullOrWhiteSpace(tableName, nameof(tableName));

        commandBuilder.WriteColumn(table.TimeColumn, tableName);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumn(table.UpdatedTimeColumn, tableName);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumn(table.StatusColumn, tableName);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumn(table.ValueColumn, tableName);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumn(table.QualityColumn, tableName);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        // The column name is passed again as the third argument, the same position the
        // record-by-status variant uses for its alias.
        commandBuilder.WriteColumnWithDefaultValue(table.IsIgnoredColumn, tableName, table.IsIgnoredColumn, "0");
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumn(table.IsValidColumn, tableName);

        // The separator is written inside the branch because is-valid may be the last column.
        if (query.IncludeTags)
        {
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();

            commandBuilder.WriteColumn(table.TagsColumn, tableName);
        }
    }

    /// <summary>
    /// Leaves out the time column and qualifies each column by RecordByStatus.Name. Each column is
    /// aliased with the StatusRecord prefix; for example, a value column named Value becomes
    /// StatusRecordValue. This keeps these columns from clashing with the main table's columns in
    /// the same select list. Unlike the other public methods, this one does not validate its
    /// arguments.
    /// </summary>
    public static void BuildSelectColumnsForRecordByStatus(SqlCommandBuilder commandBuilder, SqlDataSampleTableDescription table, TimeSeriesQueryBase query)
    {
        commandBuilder.WriteColumn(table.UpdatedTimeColumn, table.RecordByStatus.Name, StatusRecordSuffix + table.UpdatedTimeColumn);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumn(table.StatusColumn, table.RecordByStatus.Name, StatusRecordSuffix + table.StatusColumn);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumn(table.ValueColumn, table.RecordByStatus.Name, StatusRecordSuffix + table.ValueColumn);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumn(table.QualityColumn, table.RecordByStatus.Name, StatusRecordSuffix + table.QualityColumn);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumnWithDefaultValue(table.IsIgnoredColumn, table.RecordByStatus.Name, StatusRecordSuffix + table.IsIgnoredColumn, "0");
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();

        commandBuilder.WriteColumn(table.IsValidColumn, table.RecordByStatus.Name, StatusRecordSuffix + table.IsValidColumn);

        if (query.IncludeTags)
        {
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();

            commandBuilder.WriteColumn(table.TagsColumn, table.RecordByStatus.Name, StatusRecordSuffix + table.TagsColumn);
        }
    }

    /// <summary>
    /// Each filter is added only when its query property is set, so a null property or an empty
    /// status list leaves the query unfiltered on that aspect.
    /// </summary>
    public static void BuildCommonCriteria(SqlCommandBuilder commandBuilder, SqlDataSampleTableDescriptionBase table, TimeSeriesQueryBase query)
    {
        ValidationHelper.IsNotNull(commandBuilder, nameof(commandBuilder));
        ValidationHelper.IsNotNull(table, nameof(table));
        ValidationHelper.IsNotNull(query, nameof(query));

        if (query.IsIgnored != null)
        {
            commandBuilder.WriteOperator("AND");
            // The column is read with a default of 0, so a row with no is-ignored value is
            // compared as 0.
            commandBuilder.WriteColumnWithDefaultValue(table.IsIgnoredColumn, table.Name, defaultValue: "0");
            commandBuilder.WriteOperator("=");
            commandBuilder.WriteParameter(IsIgnoredParameter, DbType.Boolean, query.IsIgnored.Value);
            commandBuilder.WriteLine();
        }

        if (query.IsValid is not null)
        {
            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteColumn(table.IsValidColumn, table.Name);
            commandBuilder.WriteOperator("=");
            commandBuilder.WriteParameter(IsValidParameter, DbType.Boolean, query.IsValid.Value);
            commandBuilder.WriteLine();
        }

        if (query.IsMissing is not null)
        {
            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteColumn(table.ValueColumn, table.Name);

            // The missing filter tests the value column for NULL directly and needs no parameter.
            if (query.IsMissing.Value)
            {
                commandBuilder.WriteOperator("IS NULL");
            }
            else
            {
                commandBuilder.WriteOperator("IS NOT NULL");
            }

            commandBuilder.WriteLine();
        }

        if (query.Status.Includes.Count > 0)
        {
            BuildStatusesCriteria(commandBuilder, table, query.Status.Includes, false, 0);
        }

        // Exclude parameters continue the include numbering: with two includes (status0, status1),
        // three excludes become status2 through status4.
        if (query.Status.Excludes.Count > 0)
        {
            BuildStatusesCriteria(commandBuilder, table, query.Status.Excludes, true, query.Status.Includes.Count);
        }
    }

    /// <summary>
    /// Writes an indented, bare instance-id equality test with no leading AND, so it can be the
    /// first condition of a WHERE clause.
    /// </summary>
    public static void BuildInstanceCriteria(SqlCommandBuilder commandBuilder, SqlDataSampleTableDescriptionBase table, int instanceId)
    {
        ValidationHelper.IsNotNull(commandBuilder, nameof(commandBuilder));
        ValidationHelper.IsNotNull(table, nameof(table));
        // The id is checked by ValidationHelper.IsValidId before any SQL is written.
        ValidationHelper.IsValidId(instanceId, InstanceIdParameter);

        commandBuilder.Indent();
        commandBuilder.WriteColumn(table.InstanceIdColumn, table.Name);
        commandBuilder.WriteOperator("=");
        commandBuilder.WriteParameter(InstanceIdParameter, DbType.Int32, instanceId);
        commandBuilder.Unindent();

        commandBuilder.WriteLine();
    }

    /// <summary>
    /// Include lists use = joined by OR; exclude lists use &lt;&gt; joined by AND. The group is
    /// wrapped in parentheses after a leading AND. For example, includes [A, B] produce AND
    /// ((Status = status0) OR (Status = status1)). statuses must not be empty because statuses[0]
    /// is read unconditionally, and both callers check Count &gt; 0 first.
    /// </summary>
    private static void BuildStatusesCriteria(SqlCommandBuilder commandBuilder, SqlDataSampleTableDescriptionBase table, IList<DataSampleStatus> statuses, bool exclude, int startIndex)
    {
        string @operator;
        string logicalOperator;

        if (exclude)
        {
            @operator = "<>";
            logicalOperator = "AND";
        }
        else
        {
            @operator = "=";
            logicalOperator = "OR";
        }

        commandBuilder.WriteOperator("AND");
        commandBuilder.WriteOpenParenthesis();
        BuildStatusCriteria(commandBuilder, table, statuses[0], @operator, startIndex);

        for (var i = 1; i < statuses.Count; i++)
        {
            commandBuilder.WriteOperator(logicalOperator);
            BuildStatusCriteria(commandBuilder, table, statuses[i], @operator, startIndex + i);
        }

        commandBuilder.WriteCloseParenthesis();
        commandBuilder.WriteLine();
    }

    private static void BuildStatusCriteria(SqlCommandBuilder commandBuilder, SqlDataSampleTableDescriptionBase table, DataSampleStatus status, string @operator, int index)
    {
        commandBuilder.WriteOpenParenthesis();
        commandBuilder.WriteColumn(table.StatusColumn, table.Name);
        commandBuilder.WriteOperator(@operator);
        // The parameter holds the status's Priority as a Byte, and its name is formatted with the
        // invariant culture, e.g. index 3 gives status3.
        commandBuilder.WriteParameter(StringHelper.FormatInvariantCulture(StatusParameterFormat, index), DbType.Byte, status.Priority);
        commandBuilder.WriteCloseParenthesis();
    }
}
