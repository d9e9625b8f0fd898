using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Updates in one statement the rows a query selects. A value that does not read the entity is
    /// sent as a parameter; one that does is read, with the row's key, by a projection of the query.
    /// </summary>
    public class BatchUpdate
    {
        /// <summary>Receives the command before it executes.</summary>
        public Action<DbCommand> Executing { get; set; }

        /// <summary>The command timeout, in seconds; 0 keeps the context's.</summary>
        public int BatchTimeout { get; set; }

        /// <summary>Updates with the members a "x => new T { ... }" or "x => new { ... }" expression assigns.</summary>
        public int Execute<T>(IQueryable<T> query, LambdaExpression updateFactory) where T : class
        {
            var assignments = new List<Tuple<string, Expression>>();
            var body = updateFactory.Body;
            while (body.NodeType == ExpressionType.Convert)
            {
                body = ((UnaryExpression)body).Operand;
            }

            if (body is MemberInitExpression memberInit)
            {
                assignments.AddRange(memberInit.Bindings.OfType<MemberAssignment>().Select(x => Tuple.Create(x.Member.Name, x.Expression)));
            }
            else if (body is NewExpression newExpression && newExpression.Members != null)
            {
                assignments.AddRange(newExpression.Members.Select((x, i) => Tuple.Create(x.Name, newExpression.Arguments[i])));
            }
            else
            {
                throw new Exception("Oops! The update expression must be an object initializer, such as x => new T { Name = \"value\" }.");
            }

            return Execute(query, assignments, updateFactory.Parameters[0]);
        }

        /// <summary>Updates with the values of a dictionary (or ExpandoObject), by property name.</summary>
        public int Execute<T>(IQueryable<T> query, IDictionary<string, object> values) where T : class
        {
            return Execute(query, values.Select(x => Tuple.Create(x.Key, (Expression)Expression.Constant(x.Value))).ToList(), Expression.Parameter(typeof(T), "x"));
        }

        private int Execute<T>(IQueryable<T> query, List<Tuple<string, Expression>> assignments, ParameterExpression parameter) where T : class
        {
            if (assignments.Count == 0)
            {
                throw new Exception("Oops! The update expression assigns no property.");
            }

            var objectQuery = InterceptionContextFactory.GetObjectQuery((IQueryable)query);
            var target = QueryTarget.Resolve(query, typeof(T));
            var command = InterceptionContextFactory.CreateStoreCommand(objectQuery.Context);

            var keySql = InterceptionContextFactory.GetCommandText(objectQuery, false);
            command.AddParameters(keySql.Item2);

            var sets = new List<string>();
            var index = 0;
            foreach (var assignment in assignments)
            {
                var column = target.ColumnOf(assignment.Item1);
                if (!QueryTarget.ReadsParameter(assignment.Item2, parameter))
                {
                    var value = Expression.Lambda(assignment.Item2).Compile().DynamicInvoke();
                    var dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = QueryTarget.ParameterPrefix(command) + "zzz_update_" + index++;
                    dbParameter.Value = value ?? DBNull.Value;
                    command.Parameters.Add(dbParameter);
                    sets.Add(target.Quote(column) + " = " + dbParameter.ParameterName);
                    continue;
                }

                // Pair<key, value> by the query, one Pair around the value for each key.
                var selectorParameter = Expression.Parameter(typeof(T), "x");
                var valueExpression = ExpressionVisitorHelper.Visit<ParameterExpression>(assignment.Item2, x => x == parameter ? selectorParameter : x);
                foreach (var keyProperty in target.KeyProperties)
                {
                    var pairType = typeof(Pair<,>).MakeGenericType(keyProperty.PropertyType, valueExpression.Type);
                    valueExpression = Expression.New(pairType.GetConstructors()[0], new[] { Expression.Property(selectorParameter, keyProperty), valueExpression }, pairType.GetProperty("Item1"), pairType.GetProperty("Item2"));
                }

                var selector = Expression.Lambda(valueExpression, selectorParameter);
                var projection = query.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Select", new[] { typeof(T), valueExpression.Type }, query.Expression, Expression.Quote(selector)));
                var projectionSql = InterceptionContextFactory.GetCommandText(InterceptionContextFactory.GetObjectQuery(projection), false);

                var alias = "zzz_value_" + index++;
                var text = projectionSql.Item1;
                foreach (DbParameter projectionParameter in projectionSql.Item2)
                {
                    // The projection's parameters are renamed so they do not collide with the others.
                    var name = projectionParameter.ParameterName.TrimStart('@', ':');
                    text = text.Replace(QueryTarget.ParameterPrefix(command) + name, QueryTarget.ParameterPrefix(command) + alias + "_" + name);
                    var copy = command.CreateParameter();
                    InterceptionContextFactory.CloneWithName(copy, projectionParameter, QueryTarget.ParameterPrefix(command) + alias + "_" + name);
                    command.Parameters.Add(copy);
                }

                // Entity Framework names the projected columns itself (and may put a constant
                // column first), so the value's name is read from the statement: the last column.
                // A key column keeps its name, in an order of Entity Framework's own.
                var names = ColumnNamesOf(objectQuery.Context, text, command);
                var valueName = target.Quote(names[names.Count - 1]);
                var keyJoin = string.Join(" AND ", target.KeyColumns.Select(x => target.TableName + "." + target.Quote(x) + " = " + alias + "." + target.Quote(x)));
                sets.Add(target.Quote(column) + " = (SELECT " + alias + "." + valueName + " FROM (" + text + ") AS " + alias + " WHERE " + keyJoin + ")");
            }

            command.CommandText = "UPDATE " + target.TableName + " SET " + string.Join(", ", sets) + " WHERE EXISTS (SELECT 1 FROM (" + keySql.Item1 + ") AS zzz_keys WHERE " + target.KeyJoin(target.TableName, "zzz_keys") + ")";
            return QueryTarget.Run(objectQuery.Context, command, BatchTimeout, Executing);
        }

        /// <summary>The column names of a statement, read from an empty result of it.</summary>
        private static List<string> ColumnNamesOf(ObjectContext objectContext, string sql, DbCommand parameters)
        {
            var entityConnection = (EntityConnection)objectContext.Connection;
            var connection = entityConnection.StoreConnection;
            var wasClosed = connection.State != ConnectionState.Open;
            if (wasClosed)
            {
                connection.Open();
            }

            try
            {
                using (var probe = connection.CreateCommand())
                {
                    if (entityConnection.CurrentTransaction != null)
                    {
                        probe.Transaction = entityConnection.CurrentTransaction.StoreTransaction;
                    }

                    probe.CommandText = "SELECT * FROM (" + sql + ") AS zzz_probe WHERE 1 = 0";
                    probe.AddParameters(parameters.Parameters);

                    using (var reader = probe.ExecuteReader())
                    {
                        return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    }
                }
            }
            finally
            {
                if (wasClosed)
                {
                    connection.Close();
                }
            }
        }
    }
}
