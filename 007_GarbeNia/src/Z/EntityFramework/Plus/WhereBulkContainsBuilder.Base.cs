using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq.Expressions;

namespace Z.EntityFramework.Plus
{
    /// <summary>
    /// A filter of a query by a list of entities (WhereBulkContains, WhereBulkNotContains,
    /// BulkRead): the list is copied into a temporary table that the query's SQL joins. The typed
    /// WhereBulkContainsBuilder&lt;T&gt; writes the SQL for SQL Server and PostgreSQL.
    /// </summary>
    public abstract class WhereBulkContainsBuilder : BaseQueryHookAction
    {
        /// <summary>Keys of several columns also match when both sides are NULL.</summary>
        public static bool CheckForNullableKeyValue { get; set; }

        /// <summary>Tells this filter apart from another on the same type.</summary>
        internal string internalKey = Guid.NewGuid().ToString();

        /// <summary>Set when the provider is PostgreSQL (Npgsql or Devart).</summary>
        internal bool isPostgres;

        /// <summary>Counts the filters of one command, so their temporary names differ.</summary>
        internal int UniqueNameCounter;

        /// <summary>Keeps the rows NOT in the list (WhereBulkNotContains).</summary>
        public bool IsNotContains { get; set; }

        /// <summary>The entities (or key values) of the list.</summary>
        public IEnumerable<object> Entities { get; set; }

        /// <summary>The members the list is matched by, when not the key.</summary>
        public LambdaExpression KeyExpression { get; set; }

        public List<string> KeyNames { get; set; }

        public abstract string CommandTextBuilder(string schema, string tableName, string nameTempTable, List<string> KeyNamesBD, string commandText, bool isLast, bool isNotCTE, Tuple<string, string> temporalName);

        public abstract string CommandTextNothingBuilder(string schema, string tableName, string commandText, bool isLast, bool isNotCTE, Tuple<string, string> temporalName, int uniqueNameCounter);

        public abstract string WhereBulkContains(DbContext context, string commandText, List<QueryHookCommandTableBuilder> commandTableBuilders, bool isNotCTE = false, bool isNotSelectOnly = false);
    }
}
