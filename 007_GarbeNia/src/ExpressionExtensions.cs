/// <summary>
/// Reads member accesses out of expression trees. StripConvert removes conversion wrappers, and the
/// other two methods call it before each member check. GetMemberOfParameter accepts only a single
/// field or property read directly off the given parameter. GetMemberChain walks nested accesses
/// back to that parameter and returns them as a MemberPath. Every shape they reject raises a plain
/// Exception with "Invalid expression."
/// </summary>
internal static class ExpressionExtensions
{
	internal static global::System.Linq.Expressions.Expression StripConvert(this global::System.Linq.Expressions.Expression @this)
	{
		// Loops so that stacked casts such as (object)(long)x.Id are all removed.
		while (@this.NodeType == global::System.Linq.Expressions.ExpressionType.Convert || @this.NodeType == global::System.Linq.Expressions.ExpressionType.ConvertChecked)
		{
			@this = ((global::System.Linq.Expressions.UnaryExpression)(object)@this).Operand;
		}
		return @this;
	}

	internal static global::System.Reflection.MemberInfo GetMemberOfParameter(this global::System.Linq.Expressions.Expression @this, global::System.Linq.Expressions.ParameterExpression parameter)
	{
		global::System.Linq.Expressions.MemberExpression memberExpression = StripConvert(@this) as global::System.Linq.Expressions.MemberExpression;
		if (!(memberExpression == null ? false : true))
		{
			throw new global::System.Exception("Invalid expression.");
		}
		// Expression has no overloaded ==, so this is reference equality: the target must be the
		// same ParameterExpression instance that was passed in, not merely one with the same name.
		if (!(memberExpression.Expression == parameter))
		{
			throw new global::System.Exception("Invalid expression.");
		}
		global::System.Reflection.PropertyInfo property = memberExpression.Member as global::System.Reflection.PropertyInfo;
		global::System.Reflection.FieldInfo field = memberExpression.Member as global::System.Reflection.FieldInfo;
		if (!(property != null))
		{
			if (!(field != null))
			{
				throw new global::System.Exception("Invalid expression.");
			}
		}
		global::System.Reflection.MemberInfo member = property;
		if (!(member == null ? false : true))
		{
			member = field;
		}
		return member;
	}

	internal static MemberPath GetMemberChain(this global::System.Linq.Expressions.Expression @this, global::System.Linq.Expressions.ParameterExpression parameter)
	{
		global::System.Collections.Generic.List<global::System.Reflection.MemberInfo> members = new global::System.Collections.Generic.List<global::System.Reflection.MemberInfo>();
		global::System.Linq.Expressions.MemberExpression memberExpression;
		do
		{
			// The walk runs from the outermost access inward: for x => x.A.B the first pass sees B
			// and the next sees A, whose target is the parameter, which ends the loop.
			memberExpression = StripConvert(@this) as global::System.Linq.Expressions.MemberExpression;
			if (!(memberExpression == null ? false : true))
			{
				throw new global::System.Exception("Invalid expression.");
			}
			global::System.Reflection.PropertyInfo property = memberExpression.Member as global::System.Reflection.PropertyInfo;
			global::System.Reflection.FieldInfo field = memberExpression.Member as global::System.Reflection.FieldInfo;
			if (property != null)
			{
				members.Add(property);
			}
			if (field != null)
			{
				members.Add(field);
			}
			@this = memberExpression.Expression;
		}
		while (memberExpression.Expression != parameter);
		// Reversing puts the chain in access order, A then B.
		members.Reverse();
		return new MemberPath(members.AsReadOnly());
	}
}
