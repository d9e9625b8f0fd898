/*
 * Reads lambda bodies to find which property or field they access on the lambda's parameter.
 * Convert nodes are peeled off first so that boxing or casts in a selector such as x =>
 * (object)x.Id don't hide the member. GetAccessedMember accepts one direct access, while
 * GetMemberPath walks a chain of accesses back to the parameter.
 */
using System;
using System.Collections.Generic;
using Z.EntityFramework.Extensions;
using System.Data.Common;
using System.Linq;
using System.Xml.Serialization;
using System.Linq.Expressions;
using System.Reflection;
internal static class ExpressionExtensions2
{
  internal static Expression UnwrapConvert(this Expression @this)
  {
    // Loops so that nested casts such as (object)(long)x.Id are all removed, leaving x.Id; any
    // other node type is returned as is.
    while (@this.NodeType == ExpressionType.Convert || @this.NodeType == ExpressionType.ConvertChecked)
    {
      switch (@this.NodeType)
      {
        case ExpressionType.ConvertChecked:
        case ExpressionType.Convert:
          @this = ((UnaryExpression)@this).Operand;
          continue;
      }

      break;
    }

    return @this;
  }

  internal static MemberInfo GetAccessedMember(this Expression @this, ParameterExpression parameter)
  {
    var memberExpression = UnwrapConvert(@this) as MemberExpression;
    if (memberExpression == default(object))
    {
      throw new Exception("Invalid expression.");
    }

    // Only an access made directly on the parameter passes: x => x.Id works, but x => x.A.Id or a
    // cast parameter throws.
    if (memberExpression.Expression != parameter)
    {
      throw new Exception("Invalid expression.");
    }

    var property = memberExpression.Member as PropertyInfo;
    var field = memberExpression.Member as FieldInfo;
    if (property == default(PropertyInfo))
    {
      if (field == default(FieldInfo))
      {
        throw new Exception("Invalid expression.");
      }
    }

    MemberInfo member = property;
    if (property == default(object))
    {
      member = field;
    }

    return member;
  }

  internal static MemberPath GetMemberPath(this Expression @this, ParameterExpression parameter)
  {
    var members = new List<MemberInfo>();
    do
    {
      var memberExpression = UnwrapConvert(@this) as MemberExpression;
      if (memberExpression == default(object))
      {
        throw new Exception("Invalid expression.");
      }

      var property = memberExpression.Member as PropertyInfo;
      var field = memberExpression.Member as FieldInfo;
      if (property != default(PropertyInfo))
      {
        members.Add(property);
      }

      if (field != default(FieldInfo))
      {
        members.Add(field);
      }

      // Steps inward toward the parameter, so members are collected outermost first; reversing
      // them turns x.A.B into [A, B].
      @this = memberExpression.Expression;
      if (memberExpression.Expression == parameter)
      {
        members.Reverse();
        return new MemberPath(members.AsReadOnly());
      }
    }
    while (true);
  }
}
