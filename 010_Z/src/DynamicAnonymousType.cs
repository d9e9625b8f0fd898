using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler;
using Z.Expressions.CodeCompiler.CSharp;

/// <summary>
/// Builds the value of "new { A = 1, B = x }" as a FakeAnonymousType holding the named values. The
/// type of each member is recorded in the top scope (LocalTypes), where member reads such as "o.A"
/// find it.
/// </summary>
internal static class DynamicAnonymousType
{
    internal static Expression CreateExpression(List<Tuple<string, Expression>> members, SyntaxNode node, bool isEmpty, ExpressionScope scope)
    {
        if (isEmpty)
            return Expression.New(typeof(FakeAnonymousType));

        var duplicate = members.GroupBy(x => x.Item1).FirstOrDefault(x => x.Count() > 1);
        if (duplicate != null)
            throw ErrorMessages.CreateError("An anonymous type cannot have multiple properties with the same name: '" + duplicate.Key + "'", node);

        var instance = Expression.Variable(typeof(FakeAnonymousType));
        var expressions = new List<Expression> { Expression.Assign(instance, Expression.New(typeof(FakeAnonymousType))) };

        foreach (var member in members)
        {
            scope.TopScope.LocalTypes[member.Item1] = member.Item2.Type;
            var add = typeof(FakeAnonymousType).GetMethod(nameof(FakeAnonymousType.Add)).MakeGenericMethod(member.Item2.Type);
            expressions.Add(Expression.Call(instance, add, Expression.Constant(member.Item1), member.Item2));
        }

        expressions.Add(instance);
        return Expression.Block(new[] { instance }, expressions);
    }
}
