using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// The table an entity query writes to: its name, its key columns and the column of each
    /// property, from the context's model. The query's own SQL names its columns after the
    /// properties, so the keys of the selected rows are read from it by property name.
    /// </summary>
    internal class QueryTarget
    {
        internal string TableName;
        internal List<PropertyInfo> KeyProperties;
        internal List<string> KeyColumns;
        internal DbConnection StoreConnection;
        private SchemaEntityType entityType;

        /// <summary>The DbContext a DbSet or DbQuery belongs to.</summary>
        internal static DbContext GetDbContext(IQueryable query)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var internalQuery = query.GetType().GetProperty("InternalQuery", flags)?.GetValue(query, null);
            var internalContext = internalQuery?.GetType().GetProperty("InternalContext", flags)?.GetValue(internalQuery, null);
            return internalContext?.GetType().GetProperty("Owner", flags)?.GetValue(internalContext, null) as DbContext
                ?? throw new Exception("Oops! The query does not come from a DbContext: " + query.GetType().FullName);
        }

        internal static QueryTarget Resolve(IQueryable query, Type type)
        {
            var context = GetDbContext(query);
            var objectContext = context.GetObjectContext();
            var clrType = ObjectContext.GetObjectType(type);
            var entityType = ModelResourceExtensions.GetConceptualEntityType(context, clrType.Name);
            var rootType = entityType;
            while (rootType.BaseType != null)
            {
                rootType = rootType.BaseType;
            }

            var target = new QueryTarget { entityType = entityType, StoreConnection = ((EntityConnection)objectContext.Connection).StoreConnection };
            target.TableName = entityType.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
            target.KeyProperties = rootType.Properties.Where(x => x.IsPrimaryKey).Select(x => clrType.GetProperty(x.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)).ToList();
            target.KeyColumns = target.KeyProperties.Select(x => target.ColumnOf(x.Name)).ToList();
            return target;
        }

        /// <summary>The store column a property is stored in.</summary>
        internal string ColumnOf(string propertyName)
        {
            for (var type = entityType; type != null; type = type.BaseType)
            {
                var accessor = type.EntityTypeMapping?.MappingFragment.ScalarAccessors.FirstOrDefault(x => x.AccessorPath == propertyName);
                if (accessor != null)
                {
                    return accessor.ColumnName;
                }
            }

            throw new Exception(string.Format("Oops! The property '{0}' is not mapped to a column of '{1}'.", propertyName, entityType.Name));
        }

        /// <summary>A column name quoted for the store provider.</summary>
        internal string Quote(string name)
        {
            var connectionType = StoreConnection.GetType().Name;
            if (connectionType == "SqlConnection")
            {
                return "[" + name + "]";
            }

            return connectionType.StartsWith("MySql", StringComparison.Ordinal) ? "`" + name + "`" : "\"" + name + "\"";
        }

        /// <summary>tableName.keyColumn = alias.KeyProperty for each key.</summary>
        internal string KeyJoin(string tableName, string alias)
        {
            return string.Join(" AND ", KeyColumns.Select((x, i) => tableName + "." + Quote(x) + " = " + alias + "." + Quote(KeyProperties[i].Name)));
        }

        internal static string ParameterPrefix(DbCommand command)
        {
            return command.GetType().Name.StartsWith("Oracle", StringComparison.Ordinal) ? ":" : "@";
        }

        /// <summary>True when the expression reads the given parameter.</summary>
        internal static bool ReadsParameter(System.Linq.Expressions.Expression expression, System.Linq.Expressions.ParameterExpression parameter)
        {
            var found = false;
            ExpressionVisitorHelper.Visit<System.Linq.Expressions.ParameterExpression>(expression, x =>
            {
                found |= x == parameter;
                return x;
            });
            return found;
        }

        /// <summary>Runs the command through Entity Framework's interception, in the context's transaction.</summary>
        internal static int Run(ObjectContext objectContext, DbCommand command, int timeout, Action<DbCommand> executing)
        {
            var entityConnection = (EntityConnection)objectContext.Connection;
            if (entityConnection.CurrentTransaction != null)
            {
                command.Transaction = entityConnection.CurrentTransaction.StoreTransaction;
            }

            if (timeout != 0)
            {
                command.CommandTimeout = timeout;
            }
            else if (objectContext.CommandTimeout.HasValue)
            {
                command.CommandTimeout = objectContext.CommandTimeout.Value;
            }

            executing?.Invoke(command);
            return objectContext.ExecuteNonQueryIntercepted(command);
        }
    }
}
