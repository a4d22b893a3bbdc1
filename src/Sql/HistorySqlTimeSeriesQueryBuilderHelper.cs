/*
 * Appends pieces of a SQL query over the history data-sample table to a shared SqlCommandBuilder:
 * the select column list, AND-prefixed filters taken from a TimeSeriesQueryBase, an instance-id
 * equality, and a WITH clause with a matching INNER JOIN that keep, for each time, the latest
 * version updated no later than a given arrival time. Every method writes at the builder's current
 * position, so callers must invoke them in SQL order. The WITH clause goes before SELECT, and the
 * join goes after FROM. Both the WITH clause and the join refer to the same expression alias.
 */
using System.Data;
using FendaVia.Em2s.Data.Sql;

namespace FendaVia.Em2s.TimeSeries.Sql;

internal static class HistorySqlTimeSeriesQueryBuilderHelper
{
    private const string ArrivalTimeParameter = "ArrivalTime";
    private const string InstanceIdParameter = "InstanceId";
    /// <summary>
    /// Formatted with a zero-based index, so parameters are named Status0, Status1 and so on;
    /// includes and excludes share one numbering.
    /// </summary>
    private const string StatusParameterFormat = "Status{0}";
    private const string IsValidParameter = "IsValid";
    private const string IsIgnoredParameter = "IsIgnored";
    /// <summary>
    /// Name of the table expression declared by BuildWithMaxUpdatedDatesClause and joined by
    /// BuildJoinMaxUpdatedDatesClause; both use this constant, so they stay in step.
    /// </summary>
    private const string MaxUpdatedDatesAlias = "DataSamplesMaxUpdatedDateByTime";
    private const string MaxUpdatedDateColumnName = "MaxUpdatedDate";

    /// <summary>
    /// Writes time, updated time, status, value, quality, is-valid and is-ignored, each qualified
    /// by the table name and separated by a comma and a new line. Tags are added only when the
    /// query asks for them. No separator follows the last column, so the caller can continue
    /// directly with FROM.
    /// </summary>
    public static void BuildSelectColumns(
        SqlCommandBuilder commandBuilder,
        HistoryDataSampleSqlTableDescription table,
        TimeSeriesQueryBase query)
    {
        ValidationHelper.IsNotNull(commandBuilder);
        ValidationHelper.IsNotNull(table);
        ValidationHelper.IsNotNullOrWhiteSpace(table.Name);

        // The table name itself serves as the qualifier, so the FROM clause must not give the
        // table a different alias.
        var tableAlias = table.Name;

        commandBuilder.WriteColumn(table.TimeColumnName, tableAlias);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();
        commandBuilder.WriteColumn(table.UpdatedTimeColumnName, tableAlias);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();
        commandBuilder.WriteColumn(table.StatusColumnName, tableAlias);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();
        commandBuilder.WriteColumn(table.ValueColumnName, tableAlias);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();
        commandBuilder.WriteColumn(table.QualityColumnName, tableAlias);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();
        commandBuilder.WriteColumn(table.IsValidColumnName, tableAlias);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();
        commandBuilder.WriteColumn(table.IsIgnoredColumnName, tableAlias);
        // The separator is written inside the branch so that the list never ends with a dangling
        // comma when tags are left out.
        if (query.IncludeTags)
        {
            commandBuilder.WriteColumnSeparator();
            commandBuilder.WriteLine();
            commandBuilder.WriteColumn(table.TagsColumnName, tableAlias);
        }
    }

    /// <summary>
    /// Each criterion starts with AND, so the caller must already have written WHERE and a first
    /// condition, for example through BuildInstanceCriteria. If every filter is unset and both
    /// status lists are empty, nothing is written.
    /// </summary>
    public static void BuildCommonCriteria(
        SqlCommandBuilder commandBuilder,
        HistoryDataSampleSqlTableDescription table,
        TimeSeriesQueryBase query)
    {
        ValidationHelper.IsNotNull(commandBuilder);
        ValidationHelper.IsNotNull(table);
        ValidationHelper.IsNotNull(query);

        if (query.IsValid.HasValue)
        {
            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteColumn(table.IsValidColumnName, table.Name);
            commandBuilder.WriteOperator("=");
            commandBuilder.WriteParameter(IsValidParameter, DbType.Boolean, query.IsValid.Value);
            commandBuilder.WriteLine();
        }

        if (query.IsIgnored.HasValue)
        {
            commandBuilder.WriteOperator("AND");
            // Unlike the is-valid column, this column is written with a default value of 0 for the
            // comparison.
            commandBuilder.WriteColumnWithDefaultValue(table.IsIgnoredColumnName, table.Name, null, "0");
            commandBuilder.WriteOperator("=");
            commandBuilder.WriteParameter(IsIgnoredParameter, DbType.Boolean, query.IsIgnored.Value);
            commandBuilder.WriteLine();
        }

        // No parameter is needed here: true keeps rows whose value is NULL, and false keeps rows
        // that have a value.
        if (query.IsMissing.HasValue)
        {
            commandBuilder.WriteOperator("AND");
            commandBuilder.WriteColumn(table.ValueColumnName, table.Name);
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
            BuildStatusesCriteria(commandBuilder, table, query.Status.Includes, exclude: false, startIndex: 0);
        }

        // Exclude parameters are numbered after the includes so that their names do not collide;
        // two includes and one exclude give Status0, Status1 and Status2.
        if (query.Status.Excludes.Count > 0)
        {
            BuildStatusesCriteria(commandBuilder, table, query.Status.Excludes, exclude: true,
                startIndex: query.Status.Includes.Count);
        }
    }

    /// <summary>
    /// Writes a bare equality with no leading AND, so it fits as the first condition right after
    /// WHERE. The id must pass IsValidId.
    /// </summary>
    public static void BuildInstanceCriteria(
        SqlCommandBuilder commandBuilder,
        HistoryDataSampleSqlTableDescription table,
        int instanceId)
    {
        ValidationHelper.IsNotNull(commandBuilder);
        ValidationHelper.IsNotNull(table);
        ValidationHelper.IsValidId(instanceId);

        commandBuilder.WriteColumn(table.InstanceIdColumnName, table.Name);
        commandBuilder.WriteOperator("=");
        commandBuilder.WriteParameter(InstanceIdParameter, DbType.Int32, instanceId);
        commandBuilder.WriteLine();
    }

    /// <summary>
    /// For one instance, this groups the rows whose updated time is no later than arrivalTime by
    /// their time and keeps MAX(updated time). Example: rows for time T updated at 10:00 and 10:05
    /// with arrival 10:03 give 10:00, so the version as known at arrival is selected. Nothing
    /// follows the closing parenthesis, so this is the only WITH entry and the main SELECT must
    /// come next.
    /// </summary>
    public static void BuildWithMaxUpdatedDatesClause(
        SqlCommandBuilder commandBuilder,
        HistoryDataSampleSqlTableDescription table,
        DateTime arrivalTime,
        int instanceId)
    {
        ValidationHelper.IsNotNull(commandBuilder);
        ValidationHelper.IsNotNull(table);
        ValidationHelper.IsValidId(instanceId);
        
        commandBuilder.WriteKeyword("WITH");
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.WriteTable(MaxUpdatedDatesAlias);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
        commandBuilder.WriteKeyword("AS");
        commandBuilder.WriteOpenParenthesis();
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.WriteKeyword("SELECT");
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.WriteColumn(table.TimeColumnName, table.Name);
        commandBuilder.WriteColumnSeparator();
        commandBuilder.WriteLine();
        commandBuilder.WriteKeyword("MAX");
        commandBuilder.WriteOpenParenthesis();
        commandBuilder.WriteColumn(table.UpdatedTimeColumnName, table.Name);
        commandBuilder.WriteCloseParenthesis();
        commandBuilder.WriteKeyword("AS");
        commandBuilder.WriteColumn(MaxUpdatedDateColumnName);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
        commandBuilder.WriteKeyword("FROM");
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.WriteTable(table.Name);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
        commandBuilder.WriteKeyword("WHERE");
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.WriteColumn(table.UpdatedTimeColumnName, table.Name);
        commandBuilder.WriteOperator("<=");
        commandBuilder.WriteParameter(ArrivalTimeParameter, DbType.DateTime2, arrivalTime);
        commandBuilder.WriteLine();
        commandBuilder.WriteKeyword("AND");
        commandBuilder.WriteColumn(table.InstanceIdColumnName, table.Name);
        commandBuilder.WriteOperator("=");
        commandBuilder.WriteParameter(InstanceIdParameter, DbType.Int32, instanceId);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
        commandBuilder.WriteKeyword("GROUP BY");
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.WriteColumn(table.TimeColumnName, table.Name);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
        // The second Unindent closes the level opened after the opening parenthesis, returning to
        // the level at which WITH was written.
        commandBuilder.Unindent();
        commandBuilder.WriteCloseParenthesis();
        commandBuilder.WriteLine();
    }

    /// <summary>
    /// Keeps a sample row only when its time and updated time equal a pair produced by the WITH
    /// clause. The join matches on time and updated time only, so the main query still needs the
    /// instance filter to exclude other instances' rows with the same pair. Two rows sharing the
    /// maximum updated time for one time are both returned.
    /// </summary>
    public static void BuildJoinMaxUpdatedDatesClause(
        SqlCommandBuilder commandBuilder,
        HistoryDataSampleSqlTableDescription table)
    {
        ValidationHelper.IsNotNull(commandBuilder);
        ValidationHelper.IsNotNull(table);

        commandBuilder.WriteKeyword("INNER");
        commandBuilder.WriteKeyword("JOIN");
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.WriteTable(MaxUpdatedDatesAlias);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
        commandBuilder.WriteKeyword("ON");
        commandBuilder.WriteLine();
        commandBuilder.Indent();
        commandBuilder.WriteColumn(table.TimeColumnName, MaxUpdatedDatesAlias);
        commandBuilder.WriteOperator("=");
        commandBuilder.WriteColumn(table.TimeColumnName, table.Name);
        commandBuilder.WriteLine();
        commandBuilder.WriteKeyword("AND");
        commandBuilder.WriteColumn(MaxUpdatedDateColumnName, MaxUpdatedDatesAlias);
        commandBuilder.WriteOperator("=");
        commandBuilder.WriteColumn(table.UpdatedTimeColumnName, table.Name);
        commandBuilder.WriteLine();
        commandBuilder.Unindent();
    }

    private static void BuildStatusesCriteria(
        SqlCommandBuilder commandBuilder,
        HistoryDataSampleSqlTableDescription table,
        IList<DataSampleStatus> statuses,
        bool exclude,
        int startIndex)
    {
        ValidationHelper.IsNotNull(commandBuilder);
        ValidationHelper.IsNotNull(table);
        ValidationHelper.AllItemsAreNotNull(statuses);
        ValidationHelper.IsGreaterOrEqualThan(startIndex, 0);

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
        for (var i = 1; i < statuses.Count; ++i)
        {
            commandBuilder.WriteOperator(logicalOperator);
            BuildStatusCriteria(commandBuilder, table, statuses[i], @operator, startIndex + i);
        }

        commandBuilder.WriteCloseParenthesis();
        commandBuilder.WriteLine();
    }

    private static void BuildStatusCriteria(
        SqlCommandBuilder commandBuilder,
        HistoryDataSampleSqlTableDescription table,
        DataSampleStatus status,
        string @operator,
        int index)
    {
        ValidationHelper.IsNotNull(commandBuilder);
        ValidationHelper.IsNotNull(table);
        ValidationHelper.IsNotNull(status);
        ValidationHelper.IsNotNullOrWhiteSpace(@operator);
        ValidationHelper.IsGreaterOrEqualThan(index, 0);

        commandBuilder.WriteOpenParenthesis();
        commandBuilder.WriteColumn(table.StatusColumnName, table.Name);
        commandBuilder.WriteOperator(@operator);
        // The value compared is the status priority sent as a byte, not the status object; the
        // index is formatted with the invariant culture so that names stay stable.
        commandBuilder.WriteParameter(StringHelper.FormatInvariantCulture(StatusParameterFormat, index), DbType.Byte, status.Priority);
        commandBuilder.WriteCloseParenthesis();
    }
}
