/*
 * Rewrites one table reference inside a SQL command for the query hooks. GetReplaceBy takes the
 * schema/table text and the alias text that were cut from the command, inserts an optional SQL
 * Server FOR SYSTEM_TIME clause between them, and appends an optional WITH table-hint list after
 * the alias. In parameter mode it also adds DateTime2 parameters to the command it is given. The
 * result only replaces text; the caller still has to splice it back into the command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Z.EntityFramework.Plus;

/// <summary>
/// Per-table settings for one table reference; each builder left null means that part of the
/// rewrite is skipped.
/// </summary>
public class QueryHookCommandTableBuilder
{
    public string? SchemaName;

    /// <summary>
    /// Starts as null despite its non-nullable type, so it must be assigned before anything reads
    /// it.
    /// </summary>
    public string TableName=null!;

    /// <summary>
    /// When set, GetReplaceBy emits a FOR SYSTEM_TIME clause built from its FilterKind and dates.
    /// </summary>
    public TemporalTableBuilder? TemporalTableBuilder;

    /// <summary>
    /// When set, GetReplaceBy appends a WITH (...) clause built from its raw Hint or its flags.
    /// </summary>
    public TableHintBuilder? TableHintBuilder;

    public WhereBulkContainsBuilder? WhereBulkContainsBuilder;

    public InterceptorCommandExecutingBuilder? InterceptorCommandExecutingBuilder;

    /// <summary>
    /// Builds the text as table section, temporal clause, alias, then hints. The temporal clause is
    /// appended with no leading space, so schemaTableSectionName must already end in whitespace.
    /// For example "[dbo].[T] " + "FOR SYSTEM_TIME ALL " + "AS [t]" + " WITH (NOLOCK)". In
    /// parameter mode each call adds new parameters to command under fresh names.
    /// </summary>
    public string GetReplaceBy(string schemaTableSectionName, string asAliasSectionName, DbCommand command)
    {
        var replaceBy = schemaTableSectionName;

        var useTemporalTable = false;

        if (TemporalTableBuilder != null)
        {
            // In this mode the dates go into the text as quoted ISO 8601 literals formatted with the
            // invariant culture, and no parameters are added.
            if (TemporalTableManager.DisableDateTimeParameter)
            {
                var filterKind = TemporalTableBuilder.FilterKind;

                switch (filterKind)
                {
                    case TemporalTableFilterKind.AsOf:
                        // The fffffff format keeps all seven fractional digits of a DateTime tick,
                        // so no precision is lost in the literal.
                        replaceBy += FormattableString.Invariant($"FOR SYSTEM_TIME AS OF '{TemporalTableBuilder.StartDateTime:yyyy-MM-ddTHH:mm:ss.fffffff}' ");
                        break;
                    case TemporalTableFilterKind.FromTo:
                        replaceBy += FormattableString.Invariant($"FOR SYSTEM_TIME FROM '{TemporalTableBuilder.StartDateTime:yyyy-MM-ddTHH:mm:ss.fffffff}' TO '{TemporalTableBuilder.EndDateTime:yyyy-MM-ddTHH:mm:ss.fffffff}' ");
                        break;
                    case TemporalTableFilterKind.Between:
                        replaceBy += FormattableString.Invariant($"FOR SYSTEM_TIME BETWEEN '{TemporalTableBuilder.StartDateTime:yyyy-MM-ddTHH:mm:ss.fffffff}' AND '{TemporalTableBuilder.EndDateTime:yyyy-MM-ddTHH:mm:ss.fffffff}' ");
                        break;
                    case TemporalTableFilterKind.ContainedIn:
                        replaceBy += FormattableString.Invariant($"FOR SYSTEM_TIME CONTAINED IN ('{TemporalTableBuilder.StartDateTime:yyyy-MM-ddTHH:mm:ss.fffffff}', '{TemporalTableBuilder.EndDateTime:yyyy-MM-ddTHH:mm:ss.fffffff}') ");
                        break;
                    // ALL takes no dates, so this case adds no literal.
                    case TemporalTableFilterKind.All:
                        replaceBy += "FOR SYSTEM_TIME ALL ";
                        break;
                }
            }
            else
            {
                // Both names are a new GUID with hyphens turned into underscores and an "@"
                // prefix. Several hooked tables in one command therefore never share a parameter
                // name.
                var guidStart = "@" + Guid.NewGuid().ToString().Replace("-", "_");
                var guidEnd = "@" + Guid.NewGuid().ToString().Replace("-", "_");

                var filterKind = TemporalTableBuilder.FilterKind;

                switch (filterKind)
                {
                    case TemporalTableFilterKind.AsOf:
                        replaceBy += "FOR SYSTEM_TIME AS OF " + guidStart + " ";
                        // Only AS OF sets this flag, which selects the single-parameter path
                        // below.
                        useTemporalTable = true;
                        break;
                    case TemporalTableFilterKind.FromTo:
                        replaceBy += $"FOR SYSTEM_TIME FROM {guidStart} TO {guidEnd} ";
                        break;
                    case TemporalTableFilterKind.Between:
                        replaceBy += $"FOR SYSTEM_TIME BETWEEN {guidStart} AND {guidEnd} ";
                        break;
                    case TemporalTableFilterKind.ContainedIn:
                        replaceBy += $"FOR SYSTEM_TIME CONTAINED IN ({guidStart}, {guidEnd}) ";
                        break;
                    case TemporalTableFilterKind.All:
                        replaceBy += "FOR SYSTEM_TIME ALL ";
                        break;
                }

                // Created before the kind is checked, because both paths below use it as the
                // start-date parameter.
                var parameterStart = command.CreateParameter();

                // AS OF needs only one date, so only the start parameter is added.
                if (useTemporalTable)
                {
                    parameterStart.DbType = DbType.DateTime2;
                    parameterStart.ParameterName = guidStart;

                    command.Parameters.Add(parameterStart);

                    parameterStart.Value = TemporalTableBuilder.StartDateTime;
                }

                // Every other kind, ALL included, gets both a start and an end parameter.
                if (useTemporalTable == false)
                {
                    parameterStart.ParameterName = guidStart;
                    parameterStart.Value = TemporalTableBuilder.StartDateTime;
                    parameterStart.DbType = DbType.DateTime2;

                    command.Parameters.Add(parameterStart);

                    var parameterEnd = command.CreateParameter();

                    parameterEnd.ParameterName = guidEnd;
                    parameterEnd.Value = TemporalTableBuilder.EndDateTime;
                    parameterEnd.DbType = DbType.DateTime2;
                    command.Parameters.Add(parameterEnd);
                }
            }
        }

        // The alias comes after the temporal clause because T-SQL requires FOR SYSTEM_TIME to
        // follow the table name and come before the alias.
        replaceBy += asAliasSectionName;

        if (TableHintBuilder != null)
        {
            // A non-empty raw Hint wins and is inserted verbatim, so any flags are then ignored.
            // If Hint is empty and the flags are 0, no WITH clause is written.
            if (!string.IsNullOrEmpty(TableHintBuilder.Hint))
            {
                replaceBy += " WITH (" + TableHintBuilder.Hint + ")";
            }
            else if (TableHintBuilder.SqlServerTableHint != 0)
            {
                replaceBy += " WITH (";

                var tableHintList = new List<string>();

                // The flags are tested one by one in this fixed order, not in the order they were
                // set. For example NOLOCK | ROWLOCK yields " WITH (NOLOCK, ROWLOCK)".
                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.FORCESCAN) == SqlServerTableHintFlags.FORCESCAN)
                {
                    tableHintList.Add("FORCESCAN");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.FORCESEEK) == SqlServerTableHintFlags.FORCESEEK)
                {
                    tableHintList.Add("FORCESEEK");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.HOLDLOCK) == SqlServerTableHintFlags.HOLDLOCK)
                {
                    tableHintList.Add("HOLDLOCK");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.NOLOCK) == SqlServerTableHintFlags.NOLOCK)
                {
                    tableHintList.Add("NOLOCK");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.NOWAIT) == SqlServerTableHintFlags.NOWAIT)
                {
                    tableHintList.Add("NOWAIT");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.PAGLOCK) == SqlServerTableHintFlags.PAGLOCK)
                {
                    tableHintList.Add("PAGLOCK");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.READCOMMITTED) == SqlServerTableHintFlags.READCOMMITTED)
                {
                    tableHintList.Add("READCOMMITTED");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.READCOMMITTEDLOCK) == SqlServerTableHintFlags.READCOMMITTEDLOCK)
                {
                    tableHintList.Add("READCOMMITTEDLOCK");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.READPAST) == SqlServerTableHintFlags.READPAST)
                {
                    tableHintList.Add("READPAST");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.READUNCOMMITTED) == SqlServerTableHintFlags.READUNCOMMITTED)
                {
                    tableHintList.Add("READUNCOMMITTED");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.REPEATABLEREAD) == SqlServerTableHintFlags.REPEATABLEREAD)
                {
                    tableHintList.Add("REPEATABLEREAD");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.ROWLOCK) == SqlServerTableHintFlags.ROWLOCK)
                {
                    tableHintList.Add("ROWLOCK");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.SERIALIZABLE) == SqlServerTableHintFlags.SERIALIZABLE)
                {
                    tableHintList.Add("SERIALIZABLE");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.SNAPSHOT) == SqlServerTableHintFlags.SNAPSHOT)
                {
                    tableHintList.Add("SNAPSHOT");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.TABLOCK) == SqlServerTableHintFlags.TABLOCK)
                {
                    tableHintList.Add("TABLOCK");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.TABLOCKX) == SqlServerTableHintFlags.TABLOCKX)
                {
                    tableHintList.Add("TABLOCKX");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.UPDLOCK) == SqlServerTableHintFlags.UPDLOCK)
                {
                    tableHintList.Add("UPDLOCK");
                }

                if ((TableHintBuilder.SqlServerTableHint & SqlServerTableHintFlags.XLOCK) == SqlServerTableHintFlags.XLOCK)
                {
                    tableHintList.Add("XLOCK");
                }
                // Each matching flag name is joined with ", " inside the parentheses opened above.
                replaceBy += string.Join(", ", tableHintList);
                replaceBy += ")";
            }
        }
        return replaceBy;
    }
}
