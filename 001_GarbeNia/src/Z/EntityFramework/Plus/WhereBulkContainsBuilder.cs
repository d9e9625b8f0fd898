/*
 * Declares the shared state and abstract operations of a hook that rewrites command text using a
 * list of entities and their key names. Subclasses resolve the entity type and produce the
 * rewritten SQL. WhereBulkContains receives the command text and the table builders that the
 * rewrite is applied to.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;

namespace Z.EntityFramework.Plus;

public abstract class WhereBulkContainsBuilder : BaseQueryHookAction
{
    /// <summary>
    /// Each instance starts with its own new GUID, which internalKey can read or replace.
    /// </summary>
    private Guid hasExpressionKeyGuid = Guid.NewGuid();

    /// <summary>
    /// Static, so one setting applies to every instance on every thread.
    /// </summary>
    public static bool CheckForNullableKeyValue { get; set; } = false;

    public bool IsNotContains { get; set; } = false;

    public bool KillMeAfterUse { get; set; } = false;

    public Guid internalKey { get => hasExpressionKeyGuid; set => hasExpressionKeyGuid = value; }

    public IEnumerable<object> Entities { get; set; } = null!;

    public int UniqueNameCounter { get; set; } = 99;

    public LambdaExpression KeyExpression { get; set; } = null!;

    public List<string> KeyNames { get; set; } = null!;

    internal bool isRewritten = false;

    /// <summary>The command is PostgreSQL's, else SQL Server's; set when the command is rewritten.</summary>
    internal bool isPostgreSql;

    internal abstract IEntityType? ResolveEntityType(DbContext context, IEnumerable<object> list);

    public abstract string CommandTextNothingBuilder(string schema, string tableName, string commandText, bool isLast, bool isNotCTE, Tuple<string, string>? temporalName, int uniqueNameCounter);

    public abstract string CommandTextBuilder(string schema, string tableName, string nameTempTable, List<string> KeyNamesBD, string commandText, bool isLast, bool isNotCTE, Tuple<string, string>? temporalName);

    /// <summary>
    /// The three optional flags default to false and choose between command shapes: non-CTE, not
    /// select-only, and non-query execution.
    /// </summary>
    public abstract string WhereBulkContains(DbContext context, string commandText, List<QueryHookCommandTableBuilder> commandTableBuilders, bool isNotCTE = false, bool isNotSelectOnly = false, bool isNonQueryExecuting = false);
}
