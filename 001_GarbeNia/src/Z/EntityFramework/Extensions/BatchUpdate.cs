using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Updates the rows a query selects with one UPDATE statement on the database, without loading
    /// them. The new values come from a member-initialisation expression such as
    /// <c>x => new Order { Status = 2, Total = x.Total * 2 }</c>; EF Core translates the query and
    /// the values (ExecuteUpdate).
    /// </summary>
    public class BatchUpdate
    {
        public int Execute<T>(IQueryable<T> query, Expression<Func<T, T>> updateFactory) where T : class
        {
            var setters = GetSetters(updateFactory);
            return query.ExecuteUpdate(builder => ApplySetters(builder, setters));
        }

        private static void ApplySetters<T>(UpdateSettersBuilder<T> builder, List<Tuple<LambdaExpression, LambdaExpression>> setters)
        {
            foreach (var setter in setters)
            {
                builder.SetProperty(setter.Item1, setter.Item2);
            }
        }

        /// <summary>
        /// One (property, value) pair per assignment of the expression, then one for each
        /// assignment of a hook registered for the type (BatchUpdateManager.Hook) that the
        /// expression does not set itself.
        /// </summary>
        internal static List<Tuple<LambdaExpression, LambdaExpression>> GetSetters<T>(Expression<Func<T, T>> updateFactory)
        {
            var assignments = new Dictionary<string, Tuple<LambdaExpression, LambdaExpression>>();

            AddAssignments(updateFactory, assignments, true);

            foreach (var hook in BatchUpdateManager.InternalHooks.Where(x => x.Item1.IsAssignableFrom(typeof(T))))
            {
                AddAssignments((LambdaExpression)hook.Item2, assignments, false);
            }

            if (assignments.Count == 0)
            {
                throw new Exception("Oops! The update expression must set at least one property, for example: x => new Entity { Name = \"value\" }.");
            }

            return assignments.Values.ToList();
        }

        private static void AddAssignments(LambdaExpression expression, Dictionary<string, Tuple<LambdaExpression, LambdaExpression>> assignments, bool isUser)
        {
            var body = expression.Body;
            while (body.NodeType == ExpressionType.Convert)
            {
                body = ((UnaryExpression)body).Operand;
            }

            if (!(body is MemberInitExpression memberInit))
            {
                throw new Exception("Oops! Invalid update expression: it must be a member initialisation, for example: x => new Entity { Name = \"value\" }.");
            }

            // A hook without parameter (Func<object>) is written against the entity type through a
            // parameter of its own.
            var entityType = memberInit.Type;
            var parameter = expression.Parameters.Count == 1 ? expression.Parameters[0] : Expression.Parameter(entityType, "x");

            foreach (var binding in memberInit.Bindings)
            {
                if (!(binding is MemberAssignment assignment))
                {
                    throw new Exception("Oops! Invalid update expression: only assignments are supported (" + binding.Member.Name + ").");
                }

                if (assignments.ContainsKey(binding.Member.Name))
                {
                    if (isUser)
                    {
                        throw new Exception("Oops! The property '" + binding.Member.Name + "' is set more than once.");
                    }

                    continue;
                }

                var memberType = binding.Member is PropertyInfo property ? property.PropertyType : ((FieldInfo)binding.Member).FieldType;
                var target = Expression.Lambda(Expression.MakeMemberAccess(parameter, binding.Member), parameter);
                var valueBody = assignment.Expression.Type == memberType ? assignment.Expression : Expression.Convert(assignment.Expression, memberType);
                var value = Expression.Lambda(valueBody, parameter);
                assignments.Add(binding.Member.Name, Tuple.Create(target, value));
            }
        }
    }
}
