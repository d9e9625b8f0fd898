using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

/// <summary>
/// Composes query operators on an untyped IQueryable: a projection written as "new (A, B.C)"
/// into a generated type with one field a member, and Take.
/// </summary>
internal static class DynamicQueryHelper
{
    /// <summary>
    /// Projects each element on the listed members (dotted paths allowed). The generated type
    /// names each field after its member, dots becoming underscores. The values are not used: the
    /// selector holds member names only.
    /// </summary>
    public static IQueryable Select(IQueryable source, string selector, params object[] values)
    {
        var text = selector.Trim();
        if (!text.StartsWith("new", StringComparison.Ordinal) || text.IndexOf('(') < 0 || !text.EndsWith(")", StringComparison.Ordinal))
            throw new Exception("Oops! The selector '" + selector + "' is not a 'new (...)' projection.");

        var parameter = Expression.Parameter(source.ElementType, "x");
        var members = new List<Tuple<string, Expression>>();
        var list = text.Substring(text.IndexOf('(') + 1, text.Length - text.IndexOf('(') - 2);

        foreach (var path in list.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            Expression member = parameter;
            foreach (var name in path.Split('.'))
                member = Expression.PropertyOrField(member, name);

            members.Add(new Tuple<string, Expression>(path.Replace(".", "_"), member));
        }

        var body = AnonymousTypeFactory.CreateMemberInitExpression(members);
        var lambda = Expression.Lambda(body, parameter);

        return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Select", new[] { source.ElementType, body.Type }, source.Expression, Expression.Quote(lambda)));
    }

    public static IQueryable Take(IQueryable source, int count)
    {
        return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Take", new[] { source.ElementType }, source.Expression, Expression.Constant(count)));
    }
}
