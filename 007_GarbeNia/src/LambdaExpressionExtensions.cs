using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Reads the member paths a lambda selects: x => x.Name gives Name, x => new { x.Name, x.Address.City }
/// (or new object[] { ... }) gives Name and Address.City.
/// </summary>
internal static class LambdaExpressionExtensions
{
    /// <summary>Every member path the lambda's body selects, in their order.</summary>
    internal static List<MemberAccessor> GetMemberPaths(LambdaExpression expression)
    {
        var paths = new List<MemberAccessor>();

        if (expression == null)
        {
            return paths;
        }

        var body = StripConvert(expression.Body);

        if (body is NewExpression newExpression)
        {
            foreach (var argument in newExpression.Arguments)
            {
                paths.Add(new MemberAccessor(GetMembers(argument)));
            }
        }
        else if (body is NewArrayExpression newArray)
        {
            foreach (var element in newArray.Expressions)
            {
                paths.Add(new MemberAccessor(GetMembers(element)));
            }
        }
        else if (body is MemberInitExpression memberInit)
        {
            foreach (var binding in memberInit.Bindings.OfType<MemberAssignment>())
            {
                paths.Add(new MemberAccessor(GetMembers(binding.Expression)));
            }
        }
        else
        {
            paths.Add(new MemberAccessor(GetMembers(body)));
        }

        return paths;
    }

    /// <summary>The single member path the lambda's body selects.</summary>
    internal static MemberAccessor GetMemberPath(LambdaExpression expression)
    {
        return new MemberAccessor(GetMemberInfos(expression));
    }

    /// <summary>The members of the single path the lambda's body selects, from the parameter outward.</summary>
    internal static MemberInfo[] GetMemberInfos(LambdaExpression expression)
    {
        return GetMembers(expression.Body);
    }

    private static MemberInfo[] GetMembers(Expression expression)
    {
        var members = new List<MemberInfo>();
        var current = StripConvert(expression);

        while (current is MemberExpression memberExpression)
        {
            members.Insert(0, memberExpression.Member);
            current = StripConvert(memberExpression.Expression);
        }

        if (members.Count == 0)
        {
            throw new Exception("The expression must select a property or a field: " + expression);
        }

        return members.ToArray();
    }

    private static Expression StripConvert(Expression expression)
    {
        while (expression != null && (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked))
        {
            expression = ((UnaryExpression)expression).Operand;
        }

        return expression;
    }
}
