/*
 * Turns an Entity Framework 6 LINQ query into one INSERT INTO ... SELECT command that copies the
 * query's rows into a table on the database server. CreateBatchInsert reads the caller's options,
 * finds the DbContext and the provider, and then must call ResolveTableName, BuildSelectProjection
 * and BuildInsertSql in that order, because each step reads fields the one before it sets.
 * BuildInsertSql parses column aliases out of the SQL that Entity Framework generates, using rules
 * chosen by the provider flags, and stores the result in Command. Execute and ExecuteAsync run
 * that command and return the affected row count.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// A class containing methods that enable the user to conduct Batch Insert operations from query.
/// </summary>
internal class InsertFromQueryBuilder<T> where T : class
{
    /// <summary>
    /// BuildInsertSql replaces each brace placeholder with plain string substitution.
    /// {SelectStatement} receives the full SQL that Entity Framework generates, so the outer SELECT
    /// can list that SQL's aliases in an order it controls.
    /// </summary>
    internal const string InsertSqlTemplate = "\r\n-- NOTE: The second select is added since Entity Framework generates the SQL, and we cannot guarantee column orders otherwise.\r\nINSERT INTO {TableName} ({InsertColumnNames})\r\nSELECT {SelectColumnNames}\r\nFROM ({SelectStatement})\r\n";

    /// <summary>
    /// Appended after the template's closing parenthesis to give the derived table an alias. Oracle
    /// does not accept AS before a table alias, so the Oracle paths leave the suffix off.
    /// </summary>
    public string StagingAliasSuffix = " AS StagingTable";
    public string DatabaseName;
    public DbCommand Command;
    public DbContext Context;
    public DbModel Model;
    public bool SelectsEntityType;
    public bool TableResolved;
    /// <summary>
    /// Set only when ResolveTableName finds the table through the model. BuildInsertSql uses it to
    /// turn property names into mapped column names.
    /// </summary>
    public SchemaEntityType EntityType;
    public ObjectContext EntityObjectContext;
    public IQueryable<T> SourceQuery;
    public string SchemaName;
    private Expression<Func<T, object>> _selectExpression;
    public IQueryable<object> SelectQuery;
    public string TableName;
    public bool HasQueryHook;
    public bool UseSquareBrackets;
    public bool IsMySql;
    public bool IsPostgres;
    public bool IsSQLite;
    public bool IsOracleOrHana;
    public bool IsDevartOracle;
    public bool IsSqlCe;
    public bool ShouldEscapeTableName;
    /// <summary>
    /// Set by BuildProjectionLambda together with _columnNames. It tells BuildInsertSql to take the
    /// target column list from _columnNames.
    /// </summary>
    public bool HasCustomProjection;
    /// <summary>
    /// Insertable column names, in mapping order. They are filled only when BuildProjectionLambda
    /// runs.
    /// </summary>
    private List<string> _columnNames;
    public Type TableType;

    #region Methods

    /// <summary>
    /// Execute.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <param name="batchInsertBuilder">The batch insert builder.</param>
    /// <returns>The number of affected records.</returns>
    public int Execute(IQueryable<T> query, Action<BatchInsert<T>> batchInsertBuilder)
    {
        BatchInsert<T> batchInsert = CreateBatchInsert(query, batchInsertBuilder);

        // Executing lets the caller inspect or change the finished command, including its SQL
        // text, before it is sent.
        if (batchInsert.Executing != null)
        {
            batchInsert.Executing(Command);
        }

        return DbExtensions.ExecuteNonQueryIntercepted(EntityObjectContext, Command, Context, HasQueryHook);
    }

    /// <summary>
    /// Execute the batch insert asynchronously.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <param name="batchInsertBuilder">The batch insert builder.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous batch insert operation.</returns>
    public Task<int> ExecuteAsync(IQueryable<T> query, Action<BatchInsert<T>> batchInsertBuilder, CancellationToken cancellationToken = default(CancellationToken))
    {
        BatchInsert<T> batchInsert = CreateBatchInsert(query, batchInsertBuilder);

        if (batchInsert.Executing != null)
        {
            batchInsert.Executing(Command);
        }

        return DbExtensions.ExecuteNonQueryInterceptedAsync(EntityObjectContext, Command, cancellationToken, Context, HasQueryHook);
    }

    /// <summary>
    /// Runs the caller's configuration callback on a new BatchInsert, checks the option
    /// combinations, and fills every field that the three build steps read. It returns the
    /// configured BatchInsert so that Execute can raise its Executing callback.
    /// </summary>
    public BatchInsert<T> CreateBatchInsert(IQueryable<T> query, Action<BatchInsert<T>> batchInsertBuilder)
    {
        BatchInsert<T> batchInsert = new BatchInsert<T>();

        if (batchInsertBuilder != null)
        {
            batchInsertBuilder(batchInsert);
        }

        if (batchInsert.TableType != null && string.IsNullOrEmpty(batchInsert.TableName) == false)
        {
            throw new Exception("Oops! The 'TableType' cannot be specified when a 'TableName' is already specified.");
        }

        if (batchInsert.SelectExpression == null)
        {
            throw new Exception("Oops! The 'SelectExpression' cannot be null.");
        }

        if (batchInsert.DatabaseName != null && string.IsNullOrEmpty(batchInsert.SchemaName))
        {
            throw new Exception("Oops! The 'SchemaName' must be specified when the database name is specified.");
        }

        // The scan only reports whether the expression tree contains an OrderBy.
        var visitor = new QueryHookScanner();
        visitor.Visit(query.Expression);

        if (visitor.HasOrderBy)
        {
            // The generated SQL is later nested inside FROM ( ... ). Some databases, SQL Server
            // among them, reject ORDER BY in a derived table unless a row limit is present, and
            // Take(int.MaxValue) makes the provider emit one.
            query = query.Take(int.MaxValue);
        }

        // Detect a custom query hook
        try
        {
            // ToString renders the query's SQL, and the marker string there turns on hook
            // handling. That handling is passed to GetCommandText and to the execution calls.
            // ToString can throw for some queries, so any failure is ignored and the flag stays
            // false.
            if (query.ToString().Contains("DRALAVELQueryHook;"))
            {
                HasQueryHook = true;
            }
        }
        catch
        {
        }

        SourceQuery = query;
        DatabaseName = batchInsert.DatabaseName;
        SchemaName = batchInsert.SchemaName;
        TableName = batchInsert.TableName;
        _selectExpression = batchInsert.SelectExpression;
        TableType = batchInsert.TableType;

        try
        {
            Context = Z.EntityFramework.Extensions.QueryTarget.GetDbContext(query);
        }
        catch (Exception)
        {
            // The context lookup fails for queries from other Entity Framework stacks. An EF Core
            // query type gets a clearer message, and every other error is rethrown unchanged.
            if (query.GetType().FullName.StartsWith("Microsoft.EntityFrameworkCore"))
            {
                throw new Exception("Oops! It looks like you currently try to use the `Batch Insert` feature from EF 6 with an EF Core query.");
            }

            throw;
        }

        EntityObjectContext = DbContextExtensions.GetObjectContext(Context);
        Model = DbContextExtensions.GetModel(Context);
        // True only when the select body has an anonymous type. ResolveTableName then targets T's
        // table, and BuildSelectProjection uses the expression as it is.
        SelectsEntityType = ReflectionExtensions2.IsAnonymousType(batchInsert.SelectExpression.Body.Type);

        // This command is used only to detect the provider by its runtime type name or namespace.
        // BuildInsertSql creates the command that actually runs.
        DbCommand command = InterceptionContextFactory.CreateStoreCommand(EntityObjectContext);
        IsMySql = command.GetType().Name == "MySqlCommand";
        IsSqlCe = command.GetType().Name == "SqlCeCommand";
        IsSQLite = command.GetType().Namespace.Contains("SQLite");
        IsPostgres = command.GetType().Name == "PgSqlCommand" || command.GetType().Name == "NpgsqlCommand";
        IsDevartOracle = command.GetType().Namespace.Contains("Devart.Data.Oracle");

        if (IsDevartOracle)
        {
            // ShouldEscapeTableName is assigned only on this path. For the other Oracle or Hana
            // providers it stays false, so ResolveTableName always quotes their table names.
            ShouldEscapeTableName = !CommandPreparer.IsNameQuotingDisabled();
        }

        // IsDevartOracle is excluded here because its namespace also contains "Oracle". Without
        // this check both flags would be set.
        IsOracleOrHana = !IsDevartOracle && (command.GetType().Namespace.Contains("Hana") || command.GetType().Namespace.Contains("Oracle"));
        // This is the fallback: any provider that matches no other flag gets square-bracket
        // quoting. As a result, exactly one quoting rule applies in QuoteIdentifier.
        UseSquareBrackets = !IsDevartOracle && !IsMySql && !IsSqlCe && !IsSQLite && !IsPostgres && !IsOracleOrHana;

        ResolveTableName();
        BuildSelectProjection();
        BuildInsertSql();

        return batchInsert;
    }

    #endregion

    /// <summary>
    /// Resolve the target table name from the mapping or from the specified names.
    /// </summary>
    public void ResolveTableName()
    {
        // With no explicit TableName, the table comes from the model mapping. Otherwise the names
        // the caller gave are joined without any quoting added.
        if (string.IsNullOrEmpty(TableName))
        {
            // Find the entity type based on the select expression
            Type selectExpressionType = TableType ?? (SelectsEntityType ? typeof(T) : _selectExpression.Body.Type);
            // The match is on the simple type name only, so the namespace plays no part.
            EntityType = Model.ConceptualModel.EntityTypes.Find(x => x.Name == selectExpressionType.Name);

            if (EntityType.IsTPC || EntityType.IsTPH || EntityType.IsTPT)
            {
                throw new Exception("Oops! Inheritance is not yet supported in the 'InsertFromQuery' feature.");
            }

            // Empty database or schema names are passed as null, so the mapping's own defaults
            // apply.
            TableName = EntityType.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(Context, string.IsNullOrEmpty(DatabaseName) ? null : DatabaseName, string.IsNullOrEmpty(SchemaName) ? null : SchemaName);

            if ((IsOracleOrHana || IsDevartOracle) && !ShouldEscapeTableName)
            {
                TableName = OracleSchemaReader.QuoteQualifiedName(TableName);
            }

            // Only this path sets TableResolved. BuildInsertSql needs it before it reads
            // EntityType.
            TableResolved = true;
            return;
        }

        if (string.IsNullOrEmpty(DatabaseName) == false)
        {
            // Example: DatabaseName "Archive", SchemaName "dbo" and TableName "Orders" give
            // "Archive.dbo.Orders". CreateBatchInsert already required SchemaName whenever
            // DatabaseName is set.
            TableName = DatabaseName + "." + SchemaName + "." + TableName;
        }
        else if (string.IsNullOrEmpty(SchemaName) == false)
        {
            TableName = SchemaName + "." + TableName;
        }
    }

    public void BuildSelectProjection()
    {
        if (SelectsEntityType)
        {
            SelectQuery = SourceQuery.Select(_selectExpression);
            return;
        }

        Expression body = _selectExpression.Body;

        // Two shapes are rebuilt from the entity mapping: an identity selector such as x => x, or
        // any class-typed body that is not a member initializer (and is not object). Member
        // initializers and the remaining shapes go to AnonymousSelectorBuilder instead.
        if (body.NodeType == ExpressionType.Parameter || (!(body is MemberInitExpression) && body.Type.IsClass && body.Type != typeof(object)))
        {
            var newExpression = BuildProjectionLambda(_selectExpression);
            SelectQuery = SourceQuery.Select(newExpression);
            return;
        }

        var memberInitSelector = AnonymousSelectorBuilder.CreateMemberInitSelector<T>(_selectExpression);
        SelectQuery = SourceQuery.Select(memberInitSelector);
    }

    /// <summary>
    /// Replaces the selector with nested two-member pair objects that hold every insertable
    /// property of T. It also records the matching column names in _columnNames and sets
    /// HasCustomProjection.
    /// </summary>
    public Expression<Func<T, object>> BuildProjectionLambda(Expression<Func<T, object>> selector)
    {
        var entityType = Model.ConceptualModel.EntityTypes.Find(x => x.Name == typeof(T).Name);
        if (entityType == null)
        {
            throw new Exception("No entity type has been found in the model for: '" + typeof(T).FullName + "'");
        }

        // NOTE: Some inheritance type are not yet supported since no entites is mapped to the type
        if (entityType.IsTPC || entityType.IsTPH || entityType.IsTPT)
        {
            throw new Exception("Oops! Inheritance is not yet supported in the 'InsertFromQuery' feature.");
        }

        // Insertable properties exclude computed and identity columns. Those values come from the
        // database, so they are left out of the INSERT.
        List<string> accessorPath = entityType.Properties.Where(x => x.IsComputed == false && x.StoreGeneratedPattern != "Identity").Select(x => x.Name).ToList();
        List<ScalarAccessorMapping> scalarAccessors = entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(x => x.IsIdentity == false && x.IsComputed == false).ToList();

        // Filtering the mapping accessors against the model's property list keeps both lists in
        // mapping order. The count check then proves that every accessor was matched.
        _columnNames = scalarAccessors.Where(x => accessorPath.Contains(x.AccessorPath)).Select(x => x.ColumnName).ToList();

        accessorPath = scalarAccessors.Where(x => accessorPath.Contains(x.AccessorPath)).Select(x => x.AccessorPath).ToList();

        if (accessorPath.Count != _columnNames.Count)
        {
            throw new Exception("Oops! The number of properties doesn't match the number that should have been found.");
        }

        ParameterExpression parameter = selector.Parameters[0];

        var memberBindings = accessorPath.Select(s =>
        {
            var property = typeof(T).GetProperty(s);
            MemberExpression memberExpression = Expression.Property(parameter, property);
            return Expression.Bind(property, memberExpression);
        }).ToList();

        // Only the open generic pair type is taken from the template. It is closed over the
        // property types below.
        Type genericType = AnonymousSelectorBuilder.PairTemplate.GetType().GetGenericTypeDefinition();

        // The bindings are reversed so that the nesting is built from the last property inward.
        // For properties A, B, C the list becomes C, B, A. The loop first builds Pair(B, C) and
        // then Pair(A, Pair(B, C)), so the leaves read A, B, C in the original order.
        memberBindings.Reverse();

        Expression expression = null;
        Type type = null;
        int index = 1;

        while (index < memberBindings.Count)
        {
            if (index == 1)
            {
                type = genericType.MakeGenericType(((PropertyInfo)memberBindings[index].Member).PropertyType, ((PropertyInfo)memberBindings[index - 1].Member).PropertyType);
                // This assumes that the pair type's first constructor takes the two values, and
                // that GetProperties returns its two members in declaration order.
                expression = Expression.New(type.GetConstructors()[0], new List<Expression> { memberBindings[index].Expression, memberBindings[index - 1].Expression }, new List<MemberInfo> { type.GetProperties()[0], type.GetProperties()[1] });
            }
            else
            {
                type = genericType.MakeGenericType(((PropertyInfo)memberBindings[index].Member).PropertyType, expression.Type);
                expression = Expression.New(type.GetConstructors()[0], new List<Expression> { memberBindings[index].Expression, expression }, new List<MemberInfo> { type.GetProperties()[0], type.GetProperties()[1] });
            }

            index = index + 1;
        }

        var selectorNew = Expression.Lambda<Func<T, object>>(expression, new[] { selector.Parameters[0] });
        HasCustomProjection = true;
        return selectorNew;
    }

    public void BuildInsertSql()
    {
        // Oracle and Hana variants omit the derived-table alias suffix. Every other provider gets
        // " AS StagingTable".
        string sqlReadyUseForBulk = IsOracleOrHana || IsDevartOracle ? InsertSqlTemplate : InsertSqlTemplate + StagingAliasSuffix;

        ObjectQuery<object> objectQuery = InterceptionContextFactory.GetObjectQuery<object>(SelectQuery);
        Tuple<string, DbParameterCollection> commandText = InterceptionContextFactory.GetCommandText(objectQuery, HasQueryHook);
        // Each mapping has a Name and a Position. Position indexes the aliases in the order they
        // appear in the generated SELECT list.
        List<DbExtensions.ColumnInfo> columns = DbExtensions.GetColumnMappings(objectQuery);

        string targetColumnNames;

        // Target columns are chosen in one of three ways. Anonymous projections use the query's
        // column mappings, rebuilt projections use _columnNames, and member initializers use their
        // bindings in the order the caller wrote them.
        if (SelectsEntityType)
        {
            // Names are left unquoted when IsDevartOracle is set; every other provider quotes them
            // through QuoteIdentifier.
            targetColumnNames = string.Join(", ", columns.Select(column => IsDevartOracle ? column.Name : QuoteIdentifier(column.Name)));
        }
        else if (HasCustomProjection)
        {
            targetColumnNames = string.Join(", ", _columnNames.Select(x => IsDevartOracle ? x : QuoteIdentifier(x)));
        }
        else
        {
            var memberBindings = (_selectExpression.Body as MemberInitExpression).Bindings.Select(x => x.Member).ToList();

            if (TableResolved)
            {
                MappingFragment mappingFragment = EntityType.EntityTypeMapping.MappingFragment;
                targetColumnNames = string.Join(", ", memberBindings.Select(property =>
                {
                    // The lookup maps each bound property to its mapped column name. Without it, a
                    // property whose column has a different name would produce an invalid column
                    // list.
                    string columnName = mappingFragment.ScalarProperties.Find(x => x.Name == property.Name).ColumnName;
                    return IsDevartOracle ? columnName : QuoteIdentifier(columnName);
                }));
            }
            else
            {
                // Without a resolved mapping, property names are used directly as column names.
                // The caller's table must therefore use matching column names.
                targetColumnNames = string.Join(", ", memberBindings.Select(property => IsDevartOracle ? property.Name : QuoteIdentifier(property.Name)));
            }
        }

        List<string> selectPropertyNames;

        if (IsMySql)
        {
            // The MySQL-style SQL is split on commas into SELECT-list items. Each item is reduced
            // to its alias, either the text after " AS " or the part after the table prefix. Items
            // containing CONCAT( are skipped. The loop stops after the item that holds "FROM ".
            // Example: "SELECT\r\n`Extent1`.`Id` AS `Id`" keeps its last line, giving "`Id`".
            List<string> selectFrom = commandText.Item1.Split(new string[] { "," }, StringSplitOptions.None).ToList();
            selectPropertyNames = new List<string>();
            bool firstFrom = false;

            foreach (string column in selectFrom)
            {
                var columnTemp = column.Trim();

                if (columnTemp.StartsWith("SELECT"))
                {
                    columnTemp = columnTemp.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Last();
                }
                else if (columnTemp.Contains("FROM "))
                {
                    columnTemp = columnTemp.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).First();
                    firstFrom = true;
                }

                if (!columnTemp.Contains("CONCAT("))
                {
                    if (columnTemp.Contains(" AS "))
                    {
                        var line = columnTemp.Split(new string[] { " AS " }, StringSplitOptions.RemoveEmptyEntries)[1];
                        selectPropertyNames.Add(line);
                    }
                    else
                    {
                        var line = columnTemp.Split('.')[1];
                        selectPropertyNames.Add(line);
                    }

                    if (firstFrom)
                    {
                        break;
                    }
                }
            }
        }
        else if (IsPostgres)
        {
            // Works like the MySQL branch, but cuts on the SELECT and FROM keywords instead of
            // line breaks and skips COALESCE( items. The opening quote removed by the split is put
            // back. For example, "\"Extent1\".\"Name\" AS \"Name\"" gives "\"Name\"".
            List<string> selectFrom = commandText.Item1.Split(new string[] { "," }, StringSplitOptions.None).ToList();
            selectPropertyNames = new List<string>();
            bool firstFrom = false;

            foreach (string column in selectFrom)
            {
                var columnTemp = column.Trim();

                if (columnTemp.StartsWith("SELECT"))
                {
                    columnTemp = columnTemp.Split(new string[] { "SELECT" }, StringSplitOptions.RemoveEmptyEntries).Last();
                }
                else if (columnTemp.Contains("FROM "))
                {
                    columnTemp = columnTemp.Split(new string[] { "FROM " }, StringSplitOptions.RemoveEmptyEntries).First();
                    firstFrom = true;
                }

                if (!columnTemp.StartsWith("COALESCE("))
                {
                    if (columnTemp.Contains(" AS \""))
                    {
                        var line = columnTemp.Split(new string[] { " AS \"" }, StringSplitOptions.RemoveEmptyEntries)[1];
                        selectPropertyNames.Add("\"" + line);
                    }
                    else
                    {
                        var line = columnTemp.Split('.')[1];
                        selectPropertyNames.Add(line);
                    }

                    if (firstFrom)
                    {
                        break;
                    }
                }
            }
        }
        else if (IsDevartOracle)
        {
            // Line breaks are removed first, so a single item can hold both SELECT and FROM. Both
            // checks are therefore separate ifs and not an else-if. Aliases after a string literal
            // (' AS) or a plain AS are wrapped in double quotes.
            List<string> tempSelectFrom = commandText.Item1.Replace(Environment.NewLine, "").Split(new string[] { "," }, StringSplitOptions.None).ToList();
            selectPropertyNames = new List<string>();
            bool firstFrom2 = false;

            foreach (string column2 in tempSelectFrom)
            {
                var columnTemp2 = column2.Trim();

                if (columnTemp2.StartsWith("SELECT"))
                {
                    columnTemp2 = columnTemp2.Split(new string[] { "SELECT" }, StringSplitOptions.RemoveEmptyEntries).Last();
                }

                if (columnTemp2.Contains("FROM "))
                {
                    columnTemp2 = columnTemp2.Split(new string[] { "FROM " }, StringSplitOptions.RemoveEmptyEntries).First();
                    firstFrom2 = true;
                }

                if (columnTemp2.Contains("' AS "))
                {
                    var line = columnTemp2.Split(new string[] { "' AS " }, StringSplitOptions.RemoveEmptyEntries)[1];
                    selectPropertyNames.Add("\"" + line + "\"");
                }
                else if (columnTemp2.Contains(" AS "))
                {
                    var line = columnTemp2.Split(new string[] { " AS " }, StringSplitOptions.RemoveEmptyEntries)[1];
                    selectPropertyNames.Add("\"" + line + "\"");
                }
                else
                {
                    var line = columnTemp2.Split('.')[1];
                    selectPropertyNames.Add(line);
                }

                if (firstFrom2)
                {
                    break;
                }
            }
        }
        else if (IsOracleOrHana)
        {
            // Every text that follows an opening ` AS "` starts with an alias. The first split
            // part comes before any alias, so it is skipped.
            var line = commandText.Item1.Split(new string[] { " AS \"" }, StringSplitOptions.None).Skip(1).ToList();
            selectPropertyNames = line.Select(ParseAliasName).ToList();
        }
        else
        {
            var line = commandText.Item1.Split(new string[] { " AS [" }, StringSplitOptions.None).Skip(1).ToList();
            selectPropertyNames = line.Select(ParseBracketAlias).ToList();
        }

        // Source columns are listed in mapping order by indexing the parsed aliases with each
        // column's Position. For example, aliases ["[C1]", "[Name]", "[Id]"] and mappings Id at 2
        // then Name at 1 give "[Id], [Name]". This keeps each value in line with its target
        // column.
        string sourceColumnNames = string.Join(", ", columns.Select(e => selectPropertyNames[e.Position]));

        string sql = sqlReadyUseForBulk
            .Replace("{TableName}", TableName)
            .Replace("{InsertColumnNames}", targetColumnNames)
            .Replace("{SelectColumnNames}", sourceColumnNames)
            .Replace("{SelectStatement}", commandText.Item1);

        // A new store command gets the final SQL. The generated query's parameters are copied onto
        // it so the placeholders inside the nested SELECT still resolve.
        Command = InterceptionContextFactory.CreateStoreCommand(EntityObjectContext);
        Command.CommandText = sql;
        DbExtensions.AddParameters(Command, commandText.Item2);
    }

    internal string QuoteIdentifier(string value)
    {
        // The flags set in CreateBatchInsert leave exactly one quoting style in effect. Brackets
        // are used for the fallback provider and SqlCe, backticks for MySQL, and double quotes for
        // the rest.
        if (UseSquareBrackets || IsSqlCe)
        {
            return "[" + value + "]";
        }

        if (IsPostgres)
        {
            return "\"" + value + "\"";
        }

        if (IsMySql)
        {
            return "`" + value + "`";
        }

        if (IsSQLite || IsOracleOrHana || IsDevartOracle)
        {
            return "\"" + value + "\"";
        }

        return value;
    }

    /// <summary>
    /// The input is the text after an opening ` AS "`. If a space comes before the first line
    /// break, the character just before the space is dropped, which is a list comma. For example,
    /// "Id\", \"X\"..." becomes "\"Id\"". Otherwise the alias runs up to the line break. The method
    /// returns null when the text has no line break.
    /// </summary>
    private static string ParseAliasName(string value)
    {
        int newLineIndex = value.IndexOf(Environment.NewLine, StringComparison.OrdinalIgnoreCase);
        int spaceIndex = value.IndexOf(' ');
        string alias = null;

        if (spaceIndex < newLineIndex && spaceIndex > -1)
        {
            alias = "\"" + value.Substring(0, spaceIndex - 1).Trim();
        }
        else if (newLineIndex > -1)
        {
            alias = "\"" + value.Substring(0, newLineIndex).Trim();
        }

        return alias;
    }

    /// <summary>
    /// Works like ParseAliasName with square brackets. For example, "Id], [b]" gives "[Id]", and
    /// "Name]\r\nFROM" gives "[Name]".
    /// </summary>
    private static string ParseBracketAlias(string value)
    {
        int newLineIndex = value.IndexOf(Environment.NewLine, StringComparison.OrdinalIgnoreCase);
        int spaceIndex = value.IndexOf(' ');
        string alias = null;

        if (spaceIndex < newLineIndex && spaceIndex > -1)
        {
            alias = "[" + value.Substring(0, spaceIndex - 1).Trim();
        }
        else if (newLineIndex > -1)
        {
            alias = "[" + value.Substring(0, newLineIndex).Trim();
        }

        return alias;
    }
}
