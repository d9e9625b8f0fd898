/*
 * Builds and runs a recursive SQL query that returns rows of a root query together with rows of
 * the same entity set linked to them, down to a recursion limit. Execute builds the options from
 * the join selector and the callback. CreateCommand turns the root query and the entity-set query
 * into SQL, renames their parameters onto one store command, and fills the template with both
 * queries, the join condition from BuildJoinCondition and the limit. ReadHierarchy runs that
 * command, materializes entities, keeps those within the flat-list level and returns them by depth
 * without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

// ReSharper disable once CheckNamespace
namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Holds the source query, the join selector and the options callback. Each Execute call builds
    /// fresh options and a new command, so one instance can be executed more than once.
    /// </summary>
    internal class SelfHierarchyListQuery<T> where T : class
    {
		// This table is used to remove the column prefix
		public static List<string> ExtentAliasPrefixes = new List<string>
        {
            "[Extent1].", "[Extent2].", "[Extent3].", "[Extent4].", "[Extent5].", "[Extent6].", "[Extent7].", "[Extent8].", "[Extent9].",
            "[Filter1].", "[Filter2].", "[Filter3].", "[Filter4].", "[Filter5].", "[Filter6].",
        };

        /// <summary>
        /// Rows of the root query get ZZZ_Recursion 0. Each recursive step joins set rows B to rows
        /// C already found, using the key condition, and adds 1. The WHERE tests C's level, so with
        /// maxRecursion 2 the levels 0, 1 and 2 can appear. CreateCommand fills the placeholders by
        /// plain string replacement.
        /// </summary>
        public const string RecursiveQueryTemplate = "\r\nWITH\r\n    SelfHierarchyQueryOuter AS (@(sqlMaster)),\r\n    SelfHierarchyQueryInner AS (@(sqlHierarchy)),\r\n\tSelfHierarchyQuery AS (SELECT A.*, 0 AS ZZZ_Recursion FROM (SELECT * FROM SelfHierarchyQueryOuter) AS A \r\n\t\t\t\t\t\t\t\t\tUNION ALL\r\n\t\t\t\t\t\t\t\t\tSELECT B.*, ZZZ_Recursion + 1 AS ZZZ_Recursion FROM  (SELECT * FROM SelfHierarchyQueryInner) AS B\r\n\t\t\t\t\t\t\t\t\tINNER JOIN SelfHierarchyQuery AS C ON @(keyJoins) \r\n                                    WHERE ZZZ_Recursion < @(maxRecursion)\r\n                                    )\r\n\r\n@(selectFinal)\r\nFROM\tSelfHierarchyQuery\r\n";

        #region Constructors

        public SelfHierarchyListQuery(IQueryable<T> query, Expression<Func<T, Object>> selector, Action<SelfHierarchyListOptions<T>> optionsAction)
        {
            Source = query;
            // The mode is decided from the expression text containing the anonymous type marker.
            // The flag changes which expression feeds the SQL, which set drives the recursion and
            // how the final SELECT list is written.
            IsAnonymousProjection = Source.Expression.ToString().Contains("<>f__AnonymousType");
            JoinExpression = selector;
            Configure = optionsAction;
        }

        #endregion

		#region Method

        /// <summary>
        /// Options first take the constructor's selector and are then passed to the callback, so
        /// the callback can replace JoinExpression or supply column mappings instead.
        /// </summary>
        public List<T> Execute()
        {
			// Create the option or retrieve it
            var options = new SelfHierarchyListOptions<T>();
            options.JoinExpression = JoinExpression;
            Configure?.Invoke(options);
            
			// Create the command
            var context = InterceptionContextFactory.GetObjectContext<T>(Source);
			var command = CreateCommand(context, options);

			// Execute the command
            return ReadHierarchy(context, command, options);
        }

        /// <summary>
        /// Returns a command with complete text and parameters; it neither opens a connection nor
        /// executes anything.
        /// </summary>
        public DbCommand CreateCommand(DbContext context, SelfHierarchyListOptions<T> options)
        {
			var expression = Source.Expression;

            // In projection mode the outermost call must be Select. Its source argument then
            // replaces the expression used for includes and for the root SQL.
            if (IsAnonymousProjection)
            {
                var expressionMethodCall = expression as MethodCallExpression;
                if (expressionMethodCall != null && expressionMethodCall.Method.Name != "Select")
                {
                    throw new Exception("The projection (anonymous type) must be the last part of the Query when using ToSelfHierarchyList");
                }

                var selfHierarchySelect = expressionMethodCall.Arguments[0];
                // A nested projection is rejected because the Select's source must still be an
                // entity query.
                if (selfHierarchySelect.ToString().Contains("<>f__AnonymousType"))
                {
                    throw new Exception("The projection (anonymous type) cannot be used within another projection when using ToSelfHierarchyList");
                }

                expression = selfHierarchySelect;
            }

			// Build the root command
			var command = InterceptionContextFactory.CreateStoreCommand(context.GetObjectContext());
			
            IQueryable selfHierarchyQuery;
            if (!IsAnonymousProjection)
            {
                // The set query is the whole entity set, optionally narrowed by the
                // SelfHierarchyQuery option; its rows are the candidates joined at each recursive
                // step.
                selfHierarchyQuery = InterceptionContextFactory.GetObjectContext<T>(Source).Set<T>();
				if (options.SelfHierarchyQuery != null)
				{
					selfHierarchyQuery = options.SelfHierarchyQuery((IQueryable<T>)selfHierarchyQuery);
				}
            }
            else
            {
                // The expression type must be a generic with one type argument, such as
                // IQueryable<X>; the set of X then drives the recursion.
                var selfHierarchyType = expression.Type;
                if (!selfHierarchyType.IsGenericType || selfHierarchyType.GetGenericArguments().Length > 1)
                {
                    throw new Exception("The self hierarchy type could not be found.");	
                }

                selfHierarchyType = selfHierarchyType.GetGenericArguments()[0];
                selfHierarchyQuery = InterceptionContextFactory.GetObjectContext<T>(Source).Set(selfHierarchyType);
            }

            // [include fix]
            // Include is implementing differently depending of the parameter type.
            // Applying all include the selfReferenceQuery to avoid inconsistency.
            var includeVisitor = new SelfHierarchyListIncludeVisitor();
            includeVisitor.Visit(expression);
            var selfIncludeVisitor = new SelfHierarchyListIncludeVisitor();
            selfIncludeVisitor.Visit(selfHierarchyQuery.Expression);
            var includes = includeVisitor.Navigations.Distinct().ToList();
            var selfIncludes = selfIncludeVisitor.Navigations.Distinct().ToList();
            // Navigations included on the root query but missing from the set query are added to
            // it, so both CTE parts return matching columns for UNION ALL; e.g. root includes A
            // and B, set includes A, so B is added.
            var missingIncludes = includes.Except(selfIncludes).ToList();

            foreach (var missing in missingIncludes)
            {
                selfHierarchyQuery = selfHierarchyQuery.Include(missing);
            }
            // [/include fix]

            ObjectQuery objectQuery = InterceptionContextFactory.GetObjectQuery<T>(Source);
            if (IsAnonymousProjection)
            {
                // In projection mode the root SQL comes from the unprojected expression, so its
                // columns line up with the set query's entity columns.
                objectQuery = InterceptionContextFactory.GetObjectQuery(Source.Provider.CreateQuery(expression));
            }

            // The merge option is changed on the object query taken from the source before its SQL
            // is read; a NoTracking query is left as AppendOnly.
            if (objectQuery.MergeOption == MergeOption.NoTracking)
            {
                objectQuery.MergeOption = MergeOption.AppendOnly;
            }
            // Item1 is the SQL text and Item2 its parameters, as the loops below use them.
            var tupleSelect = InterceptionContextFactory.GetCommandText(objectQuery, false);
            var tupleSelfSelect = InterceptionContextFactory.GetCommandText(InterceptionContextFactory.GetObjectQuery(selfHierarchyQuery), false);

            // Rename parameter of queries " @param0 => @Z_1_param0"
            var parameterCounter = 1;
            var sql = tupleSelect.Item1;
            foreach (DbParameter selfParam in tupleSelect.Item2)
            {
                var name = selfParam.ParameterName;
                // Names are handled without the leading @, so "@p0" and "p0" both yield the same
                // new name.
                if (name.StartsWith("@"))
                {
                    name = name.Substring(1);
                }
                // The root query's parameters take the prefix Z_1_ and the set query's take Z_2_,
                // so the same original name never gives the same new name on the command.
                var newName = "Z_" + parameterCounter + "_" + name;
                // E.g. @p__linq__0 becomes @Z_1_p__linq__0 in the SQL text and on the cloned
                // parameter, so values stay bound once both queries share one command.
                sql = sql.Replace("@" + name, ("@" + newName));

                // Each source parameter is copied onto a parameter created by the store command
                // and carries the new name.
                var param = command.CreateParameter();
                InterceptionContextFactory.CloneWithName(param, selfParam, newName);
                command.Parameters.Add(param);
            }

            // The set query's parameters take the prefix Z_2_, so they stay apart from the root
            // query's even when both used the same original name.
            var parameterSelfCounter = 2;
            var selfSqlCustomized = tupleSelfSelect.Item1;
            foreach (DbParameter selfParam in tupleSelfSelect.Item2)
            {
                var name = selfParam.ParameterName;
                if (name.StartsWith("@"))
                {
                    name = name.Substring(1);
                }
                var newName = "Z_" + parameterSelfCounter + "_" + name;
                selfSqlCustomized = selfSqlCustomized.Replace("@" + name, ("@" + newName));

                var param = command.CreateParameter();
                InterceptionContextFactory.CloneWithName(param, selfParam, newName);
                command.Parameters.Add(param);
            }

            // Replace rewrites every occurrence of SELECT, subqueries included. The added TOP 100
            // PERCENT lets SQL Server accept an ORDER BY inside a CTE.
            var sqlFinal = RecursiveQueryTemplate
                .Replace("@(sqlMaster)", sql.Trim().Replace("SELECT", "SELECT TOP 100 PERCENT "))
                .Replace("@(sqlHierarchy)", selfSqlCustomized.Trim().Replace("SELECT", "SELECT TOP 100 PERCENT "))
                .Replace("@(keyJoins)", BuildJoinCondition<T>(context, options))
                .Replace("@(maxRecursion)", options.MaxRecursion.ToString());

            // Without a projection the final select returns every CTE column, ZZZ_Recursion
            // included.
            var selectsFinal = "SELECT *";
            if (IsAnonymousProjection)
            {
                var entityCommand = Source.ToString();
                // Projection mode reuses the projected query's SELECT list up to the first "FROM
                // [" and appends ZZZ_Recursion so the depth is still returned.
                selectsFinal = entityCommand.Substring(0, entityCommand.IndexOf("FROM [")).Trim() + ", ZZZ_Recursion";
                // Removed alias to avoid issue with parameters prefixed with the same name +/- multiple alias
                foreach (var alias in ExtentAliasPrefixes)
                {
                    selectsFinal = selectsFinal.Replace(alias, "");
                }
            }
            sqlFinal = sqlFinal.Replace("@(selectFinal)", selectsFinal);

            command.CommandText = sqlFinal;
            return command;
        }

        /// <summary>
        /// The connection is opened only when it is not already open, and only then closed in
        /// finally, so a caller's open connection stays open.
        /// </summary>
        public List<T> ReadHierarchy(DbContext context, DbCommand command, SelfHierarchyListOptions<T> options)
        {
			// Execute the command return the unique list of data (duplicated can be returned if you use random order)
            var objectContext = context.GetObjectContext();

            var shouldCloseConnection = false;
            try
            {
                if (context.Database.Connection.State != ConnectionState.Open)
                {
                    context.Database.Connection.Open();
                    shouldCloseConnection = true;
                }

                var dbContextInterceptionContext = InterceptionContextFactory.CreateInterceptionContext(objectContext);
                var list = new List<Tuple<int, T>>();

                // The reader is obtained through EF's interception dispatcher, so registered
                // command interceptors see this command.
                using (var reader = DbInterception.Dispatch.Command.Reader(command, new DbCommandInterceptionContext(dbContextInterceptionContext)))
                {
                    using (var itemReader = new HierarchyReader(reader))
                    {
                        var index = 0;
                        // Entities are materialized through the source's object query from the
                        // wrapping reader. index counts every row read, kept or not, and selects
                        // that row's entry in itemReader.eqg.
                        using (var items = InterceptionContextFactory.Translate<T>(InterceptionContextFactory.GetObjectQuery<T>(Source), itemReader))
                        {
                            while (items.MoveNext())
                            {
                                var recursionIndex = itemReader.eqg[index];
                                var item = items.Current;
                                // Rows above FlatListRecursionLevel are read but dropped; e.g.
                                // with level 1, rows at 0 and 1 are kept and rows at 2 are
                                // skipped.
                                if (recursionIndex <= options.FlatListRecursionLevel)
                                {
                                    list.Add(new Tuple<int, T>(recursionIndex, item));
                                }

                                index++;
                            }
                        }
                    }
                }

                // OrderBy is stable, so read order holds within a depth. Distinct keeps the first
                // occurrence, so an item returned at several depths is listed at its lowest one.
                return list.OrderBy(x => x.Item1).Select(x => x.Item2).Distinct().ToList();
            }
            finally
            {
                // Close the connection if we open it
                if (shouldCloseConnection)
                {
                    context.Database.Connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns the ON clause joining set rows B to found rows C, one equality per column pair,
        /// joined by AND.
        /// </summary>
        internal static string BuildJoinCondition<TEntity>(DbContext context, SelfHierarchyListOptions<TEntity> options) where TEntity : class
        {
            var mappings = new List<SelfHierarchyListColumnMapping>();
            // Build mapping depending of parameter
            if (options.JoinExpression != null)
            {
                var members = LambdaExpressionExtensions.GetMemberInfos(options.JoinExpression);
				// Automatic mapping mode for [0..1]
                if (members.Length == 1 && ((PropertyInfo)members[0]).PropertyType == typeof(TEntity))
                {
                    var relationship = context.GetModel().Entity<TEntity>().Info.EntitySet.nyw.First();

                    var end1 = relationship.Ends[0];
                    var end2 = relationship.Ends[1];
                    if (end2.Multiplicity == "0..1") // Expecting reverse was done
                    {
                        var swapEnd = end2;
                        end2 = end1;
                        end1 = swapEnd;
                    }
                    // Scalar properties of both ends are paired by index, so both ends must list
                    // their columns in the same order; one column per end gives one mapping.
                    for (var i = 0; i < end1.AssociationSetEnd.AssociationEndMapping.ScalarProperties.Count; i++)
                    {
                        var entityColumnName = end1.AssociationSetEnd.AssociationEndMapping.ScalarProperties[i].ColumnName;
                        var selfEntityColumnName = end2.AssociationSetEnd.AssociationEndMapping.ScalarProperties[i].ColumnName;
                        mappings.Add(new SelfHierarchyListColumnMapping(entityColumnName, selfEntityColumnName));
                    }
                }
				// Automatic mapping mode for [0..*]
                else if (members.Length == 1 && ((PropertyInfo)members[0]).PropertyType.IsGenericType)
                {
                    var relationship = context.GetModel().Entity<TEntity>().Info.EntitySet.nyw.First();

                    var end1 = relationship.Ends[0];
                    var end2 = relationship.Ends[1];
                    if (end1.Multiplicity == "0..1") // Expecting reverse
                    {
                        var swapEnd = end2;
                        end2 = end1;
                        end1 = swapEnd;
                    }
                    for (var i = 0; i < end1.AssociationSetEnd.AssociationEndMapping.ScalarProperties.Count; i++)
                    {
                        var entityColumnName = end1.AssociationSetEnd.AssociationEndMapping.ScalarProperties[i].ColumnName;
                        var selfEntityColumnName = end2.AssociationSetEnd.AssociationEndMapping.ScalarProperties[i].ColumnName;
                        mappings.Add(new SelfHierarchyListColumnMapping(entityColumnName, selfEntityColumnName));

                    }
                }
				// Expression mode 
                else
                {
                    // Any other selector shape, such as one naming several members, throws.
                    throw new Exception(ErrorMessages.eke);
                }
            }       
			// Manual mode
            else if (options.ColumnMappings != null)
            {
				// Column mappings are used only when no join selector is set. With neither, the
				// mapping list stays empty and String.Join returns an empty condition.
				mappings = options.ColumnMappings;
            }

			// Inverse key when TOP or BOTTOM is used
            string key;
            // E.g. mapping (ParentID, ID) gives B.[ParentID] = C.[ID], which finds children of
            // found rows. InverseMapping gives C.[ParentID] = B.[ID], which finds their parents.
            if (!options.InverseMapping)
            {
                key = String.Join(" AND ", mappings.Select(x => "B.[" + x.ColumnName + "] = C.[" + x.RecursiveColumnName + "]"));
            }
            else
            {
                key = String.Join(" AND ", mappings.Select(x => "C.[" + x.ColumnName + "] = B.[" + x.RecursiveColumnName + "]"));
            }

            return key;
        }

		#endregion

        #region Variables

        /// <summary>
        /// Public and writable, and read on each Execute. IsAnonymousProjection is computed only in
        /// the constructor, so replacing Source later does not update it.
        /// </summary>
        public IQueryable<T> Source;
        public bool IsAnonymousProjection;
        public Expression<Func<T, object>> JoinExpression;
        public Action<SelfHierarchyListOptions<T>> Configure;

        #endregion
    }
}
