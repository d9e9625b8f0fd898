using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>A LambdaExpressionExtensions.</summary>
internal static class LambdaMemberExtensions
  {
    /// <summary>A LambdaExpression extension method that gets the accessor from the given expression.</summary>
    /// <exception cref="T:System.Exception">Thrown when @this.body is NewExpression and more than 1 argument.</exception>
    /// <param name="this">The @this to act on.</param>
    /// <returns>The accessor.</returns>
    internal static MemberAccessor GetAccessor(this LambdaExpression @this)
    {
      IEnumerable<MemberInfo> accessors;
      // Single throws unless the lambda has exactly one parameter, and every member is resolved
      // against that parameter.
      ParameterExpression body1 = @this.Parameters.Single<ParameterExpression>();
      // A projection such as x => new { x.A } is unwrapped to its constructor arguments, after
      // stripping an outer Convert, so each argument names one member.
      if (ExpressionExtensions2.UnwrapConvert(@this.Body) is NewExpression)
      {
        // A new expression with no arguments passes this check and then fails on Arguments[0] with
        // ArgumentOutOfRangeException.
        if (((NewExpression) ExpressionExtensions2.UnwrapConvert(@this.Body)).Arguments.Count > 1)
          throw new Exception("More than one member found in the expression. Use GetAccessors instead.");
        accessors = ExpressionExtensions2.GetMemberPath(((NewExpression) ExpressionExtensions2.UnwrapConvert(@this.Body)).Arguments[0], body1).Members;
      }
      else
        accessors = ExpressionExtensions2.GetMemberPath(@this.Body, body1).Members;
      return new MemberAccessor(accessors);
    }

    /// <summary>A LambdaExpression extension method that gets the multiple accessors in this collection.</summary>
    /// <param name="this">The @this to act on.</param>
    /// <returns>An enumerator that allows foreach to be used to process the accessors in this collection.</returns>
    internal static IEnumerable<MemberAccessor> GetAccessors(this LambdaExpression @this)
    {
      IEnumerable<MemberAccessor> memberAccessors;
      ParameterExpression paramater = @this.Parameters.Single<ParameterExpression>();
      if (ExpressionExtensions2.UnwrapConvert(@this.Body) is NewExpression)
      {
        NewExpression newExpression = (NewExpression) ExpressionExtensions2.UnwrapConvert(@this.Body);
        // The Select is lazy, so members are resolved on each enumeration, and resolution errors
        // surface then rather than here.
        memberAccessors = newExpression.Arguments.Select(argument => new MemberAccessor(ExpressionExtensions2.GetMemberPath(argument, paramater).Members));
      }
      else
        memberAccessors = new List<MemberAccessor>()
        {
          new MemberAccessor(ExpressionExtensions2.GetMemberPath(@this.Body, paramater).Members)
        };
      return memberAccessors;
    }

    /// <summary>A LambdaExpression extension method that gets the members.</summary>
    /// <param name="this">The @this to act on.</param>
    /// <returns>An array of member information.</returns>
    internal static MemberInfo[] GetMemberInfos(this LambdaExpression @this)
    {
      MemberInfo[] memberInfoArray;
      ParameterExpression paramater = @this.Parameters.Single<ParameterExpression>();
      if (ExpressionExtensions2.UnwrapConvert(@this.Body) is NewExpression)
      {
        NewExpression newExpression = (NewExpression) ExpressionExtensions2.UnwrapConvert(@this.Body);
        // The array keeps argument order, so index i is the member of the i-th projected value.
        memberInfoArray = newExpression.Arguments.Select(argument => ExpressionExtensions2.GetAccessedMember(argument, paramater)).ToArray();
      }
      else
      {
        MemberInfo propertyOrField = ExpressionExtensions2.GetAccessedMember(@this.Body, paramater);
        memberInfoArray = new MemberInfo[1]
        {
          propertyOrField
        };
      }
      return memberInfoArray;
    }

    /// <summary>A LambdaExpression extension method that gets the single property or field.</summary>
    /// <exception cref="T:System.Exception">Thrown when more than 1 property or field is returned.</exception>
    /// <param name="this">The @this to act on.</param>
    /// <returns>The property or field.</returns>
    internal static MemberInfo GetPropertyOrField(this LambdaExpression @this)
    {
      MemberInfo memberInfo;
      ParameterExpression body1 = @this.Parameters.Single<ParameterExpression>();
      if (ExpressionExtensions2.UnwrapConvert(@this.Body) is NewExpression)
      {
        // Only a single-member projection is accepted. Zero arguments fails on Arguments[0] with
        // ArgumentOutOfRangeException.
        if (((NewExpression) ExpressionExtensions2.UnwrapConvert(@this.Body)).Arguments.Count > 1)
          throw new Exception("More than one property or field found in the @this.");
        memberInfo = ExpressionExtensions2.GetAccessedMember(((NewExpression) ExpressionExtensions2.UnwrapConvert(@this.Body)).Arguments[0], body1);
      }
      else
        memberInfo = ExpressionExtensions2.GetAccessedMember(@this.Body, body1);
      return memberInfo;
    }

    /// <summary>A LambdaExpression extension method that gets the member path of the single property or field.</summary>
    /// <exception cref="T:System.Exception">Thrown when more than 1 property or field is returned.</exception>
    /// <param name="this">The @this to act on.</param>
    /// <returns>The member path of the property or field.</returns>
    internal static MemberPath GetPropertyOrFieldNode(this LambdaExpression @this)
    {
      MemberPath memberPath;
      ParameterExpression body1 = @this.Parameters.Single<ParameterExpression>();
      if (ExpressionExtensions2.UnwrapConvert(@this.Body) is NewExpression)
      {
        // Same rule as GetPropertyOrField, but it returns the member path rather than only the
        // last member.
        if (((NewExpression) ExpressionExtensions2.UnwrapConvert(@this.Body)).Arguments.Count > 1)
          throw new Exception("More than one property or field found in the @this.");
        memberPath = ExpressionExtensions2.GetMemberPath(((NewExpression) ExpressionExtensions2.UnwrapConvert(@this.Body)).Arguments[0], body1);
      }
      else
        memberPath = ExpressionExtensions2.GetMemberPath(@this.Body, body1);
      return memberPath;
    }

    /// <summary>A LambdaExpression extension method that gets the member paths.</summary>
    /// <param name="this">The @this to act on.</param>
    /// <returns>An array of member paths.</returns>
    internal static MemberPath[] GetNodeMembers(this LambdaExpression @this)
    {
      MemberPath[] memberPaths;
      ParameterExpression body1 = @this.Parameters.Single<ParameterExpression>();
      if (ExpressionExtensions2.UnwrapConvert(@this.Body) is NewExpression)
      {
        NewExpression newExpression = (NewExpression) ExpressionExtensions2.UnwrapConvert(@this.Body);
        // ToArray resolves every path now, unlike GetAccessors, so an invalid argument throws at
        // this call.
        memberPaths = newExpression.Arguments.Select(argument => ExpressionExtensions2.GetMemberPath(argument, body1)).ToArray();
      }
      else
      {
        MemberPath memberPath = ExpressionExtensions2.GetMemberPath(@this.Body, body1);
        memberPaths = new MemberPath[1]
        {
          memberPath
        };
      }
      return memberPaths;
    }
  }
