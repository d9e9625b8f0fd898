// Stand-in for the dynamic LINQ package's OrderBy(string) (the package is not used here), with only
// what OrderExtensions calls.
using System.Linq.Expressions;
using System.Reflection;

namespace System.Linq
{
    public static class DynamicOrderByExtensions
    {
        /// <summary>
        /// Sorts by a list such as "Age DESC,Name ASC": property names in any letter case, each with
        /// ASC (the default) or DESC.
        /// </summary>
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> query, string ordering)
        {
            var expression = query.Expression;
            var first = true;
            foreach (var part in ordering.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var property = typeof(T).GetProperty(words[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                var parameter = Expression.Parameter(typeof(T));
                var key = Expression.Lambda(Expression.Property(parameter, property), parameter);
                var descending = words.Length > 1 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
                var method = (first ? "OrderBy" : "ThenBy") + (descending ? "Descending" : "");
                expression = Expression.Call(typeof(Queryable), method, new[] { typeof(T), property.PropertyType }, expression, Expression.Quote(key));
                first = false;
            }
            return query.Provider.CreateQuery<T>(expression);
        }
    }
}
