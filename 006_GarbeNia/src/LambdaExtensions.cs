/*
 * Turns a one-parameter lambda into member accessors, from either a single member access such as p
 * => p.Name or an anonymous-type projection whose arguments each become one accessor, all resolved
 * through ExpressionExtensions2 against the lambda's parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

// ReSharper disable once CheckNamespace
static class LambdaExtensions
{
  internal static Accessor GetSingleAccessor(this LambdaExpression @this)
  {
    // Single throws unless the lambda has exactly one parameter.
    var parameter = @this.Parameters.Single();

    var newExpression = ExpressionExtensions2.UnwrapConvert(@this.Body) as NewExpression;

    if (newExpression != null
    ) // Case Anonymous Type: p => new {p.ParentChild.ChildName1, p.ParentChild.ChildName2}
    {
      // A projection with more members is rejected here rather than silently using only the first
      // one.
      if (newExpression.Arguments.Count > 1)
        throw new Exception("More than one member found in the expression. Use GetAccessors instead.");

      var members = ExpressionExtensions2.GetMemberChain(newExpression.Arguments[0], parameter);
      return new Accessor(members);
    }

    // Case Single Type: p => p.Name
    {
      var members = ExpressionExtensions2.GetMemberChain(@this.Body, parameter);
      return new Accessor(members);
    }
  }

  internal static IEnumerable<Accessor> GetAccessors(this LambdaExpression @this)
  {
    var holder = new ParameterHolder();
    holder.Parameter = @this.Parameters.Single();
    var newExpression = ExpressionExtensions2.UnwrapConvert(@this.Body) as NewExpression;

    // The Select is lazy, so member chains are resolved only when the caller enumerates the
    // result; ParameterHolder carries the parameter into that deferred call.
    if (newExpression != null)

      // Case Anonymous Type: p => new {p.ParentChild.ChildName1, p.ParentChild.ChildName2}
      return newExpression.Arguments.Select(holder.ToAccessor);

    // Case Single Type: p => p.Name
    return new List<Accessor>
    {
      new Accessor(ExpressionExtensions2.GetMemberChain(@this.Body, holder.Parameter))
    };
  }

  private sealed class ParameterHolder
  {
    public ParameterExpression Parameter;

    internal Accessor ToAccessor(Expression expression)
    {
      return new Accessor(ExpressionExtensions2.GetMemberChain(expression, Parameter));
    }
  }
}
