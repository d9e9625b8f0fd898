/*
 * Builds LINQ expression trees: single-parameter Func lambdas, conversions that make a value
 * expression match a property's type, and the member/value pairs taken from an object-creation
 * expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal class ExpressionBuilder
{
    public static LambdaExpression CreateFuncLambda(ParameterExpression parameterExpr, Expression body)
    {
        // The delegate type comes from the expressions themselves: a parameter of type Order and a
        // body of type int give Func<Order, int>.
        return Expression.Lambda(typeof(Func<,>).MakeGenericType(parameterExpr.Type, body.Type), body, parameterExpr);
    }

    public static Expression ConvertConstant(Expression propertyExpr, object value)
    {
        // Expression.Constant takes the value's runtime type, or object for null. ConvertToType
        // then adds a Convert when that type differs from the property's type.
        var constantExpr = Expression.Constant(value);
        return ConvertToType(propertyExpr, constantExpr);
    }

    /// <summary>
    /// Returns the value unchanged when the types already match. An int value for an int? property
    /// becomes Convert(value, int?).
    /// </summary>
    public static Expression ConvertToType(Expression propertyExpr, Expression valueExpr)
    {
        if (valueExpr.Type != propertyExpr.Type)
        {
            valueExpr = Expression.Convert(valueExpr, propertyExpr.Type);
        }

        return valueExpr;
    }

    /// <summary>
    /// The lambda returns the property's type, not the value's: a long value for an int property
    /// gives Func&lt;TParam, int&gt; with a converting body.
    /// </summary>
    public static LambdaExpression CreateConvertedLambda(ParameterExpression parameterExpr, Expression propertyExpr, Expression valueExpr)
    {
        if (valueExpr.Type != propertyExpr.Type)
        {
            valueExpr = Expression.Convert(valueExpr, propertyExpr.Type);
        }

        return Expression.Lambda(typeof(Func<,>).MakeGenericType(parameterExpr.Type, propertyExpr.Type), valueExpr, parameterExpr);
    }

    /// <summary>
    /// Accepts new T { A = x } as a MemberInitExpression or an anonymous new { A = x } as a
    /// NewExpression. It pairs each member with its value in source order, so new { Name = n, Age =
    /// 3 } yields (Name, n), (Age, 3). methodName is used only in the error messages.
    /// </summary>
    public static List<Tuple<MemberInfo, Expression>> GetMemberBindings(Expression valueExpr, string methodName)
    {
        var expMemberInit = valueExpr as MemberInitExpression;
        var expNew = valueExpr as NewExpression;

        if (expMemberInit == null && expNew == null)
        {
            throw new Exception("Oops! For the method " + methodName + ", the value expression must be either a `MemberInitExpression` or a `NewExpression`.");
        }

        List<MemberInfo> listMember;
        List<Expression> listArg;

        if (expMemberInit != null)
        {
            // Nested member or list initializers are rejected. Arguments passed to the constructor
            // inside a MemberInitExpression are not included in the result.
            if (!expMemberInit.Bindings.All(i => i is MemberAssignment))
            {
                throw new Exception("Oops! For the method " + methodName + ", all bindings must be of type MemberAssignment.");
            }

            var listBindingMember = expMemberInit.Bindings.OfType<MemberAssignment>().ToList();
            listMember = listBindingMember.Select(i => i.Member).ToList();
            listArg = listBindingMember.Select(i => i.Expression).ToList();
        }
        else
        {
            // Members is null for a plain constructor call such as new T(1), which names no
            // members.
            if (expNew.Members == null)
            {
                throw new Exception("Oops! For the method " + methodName + ", at least one member must be specified.");
            }

            listMember = expNew.Members.ToList();
            listArg = expNew.Arguments.ToList();
        }

        if (listMember.Count == 0)
        {
            throw new Exception("Oops! For the method " + methodName + ", at least one member must be specified.");
        }

        if (listMember.Count != listArg.Count)
        {
            throw new Exception("Oops! For the method " + methodName + ", the number of members does not match the number of arguments.");
        }

        var tupleList = new List<Tuple<MemberInfo, Expression>>();
        for (var i = 0; i < listMember.Count; i++)
        {
            tupleList.Add(new Tuple<MemberInfo, Expression>(listMember[i], listArg[i]));
        }

        return tupleList;
    }
}
