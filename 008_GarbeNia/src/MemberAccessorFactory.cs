/*
 * Builds compiled delegates that read, write or call members on an object passed in as object.
 * Each builder casts that object to the given type and walks a member path into a chain of
 * property, field or indexer accesses. The path can come from a PathParser, a MemberInfo array or
 * a dotted string. The chain is then compiled into a lambda. Getters pass the final value through
 * the IBulkValueConverter registered in BulkOperationManager.ValueConverters for the member's
 * type, if there is one. Setters convert the incoming value the other way, and the Create* methods
 * are object-typed wrappers over the generic Compile* builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.Accessors;

internal static class MemberAccessorFactory
{
	public static Func<object, object> CreateGetter(Type i, PathParser s)
	{
		return CompileGetter<object>(i, s);
	}

	public static Func<object, object> CreateGetterFromMembers(Type i, params MemberInfo[] s)
	{
		return CompileGetterFromMembers<object>(i, s);
	}

	/// <summary>
	/// The delegate casts obj to i at call time, so an object of an unrelated type throws
	/// InvalidCastException. The converter is looked up by the last member's static type while
	/// building, so later registrations do not affect a delegate that is already compiled.
	/// </summary>
	public static Func<object, T0> CompileGetter<T0>(Type i, PathParser s)
	{
		Expression expression = null;
		ParameterExpression parameterExpression = Expression.Parameter(typeof(object), "obj");
		expression = Expression.Convert(parameterExpression, i);
		expression = ApplyMemberPath(expression, s);
		// The value is boxed to object for ConvertToProvider. The call's result then replaces the
		// raw member value.
		if (BulkOperationManager.ValueConverters != null)
		{
			if (BulkOperationManager.ValueConverters.TryGetValue(expression.Type, out IBulkValueConverter value))
			{
				MethodInfo method = typeof(IBulkValueConverter).GetMethod("ConvertToProvider");
				expression = Expression.Call(Expression.Constant(value), method, Expression.Convert(expression, typeof(object)));
			}
		}
		// The final cast to T0 boxes value types when T0 is object; for example, an int member is
		// returned as a boxed int.
		return Expression.Lambda<Func<object, T0>>(Expression.Convert(expression, typeof(T0)), new ParameterExpression[1]
		{
			parameterExpression
		}).Compile();
	}

	/// <summary>
	/// Works like CompileGetter, but each member is applied in array order to the type produced by
	/// the step before it. Any member that is not a PropertyInfo is cast to FieldInfo, so other
	/// member kinds throw while building. An empty array is rejected.
	/// </summary>
	public static Func<object, T0> CompileGetterFromMembers<T0>(Type i, params MemberInfo[] s)
	{
		Expression expression = null;
		if (s.Length == 0)
		{
			throw new InvalidOperationException("Atleast one members must be declared.");
		}
		ParameterExpression parameterExpression = Expression.Parameter(typeof(object), "obj");
		expression = Expression.Convert(parameterExpression, i);
		MemberInfo[] array2 = s;
		for (int num2 = 0; num2 < array2.Length; num2++)
		{
			MemberInfo memberInfo = array2[num2];
			expression = ((!(memberInfo is PropertyInfo)) ? Expression.Field(expression, (FieldInfo)memberInfo) : Expression.Property(expression, (PropertyInfo)memberInfo));
		}
		if (BulkOperationManager.ValueConverters != null)
		{
			if (BulkOperationManager.ValueConverters.TryGetValue(expression.Type, out IBulkValueConverter value))
			{
				MethodInfo method = typeof(IBulkValueConverter).GetMethod("ConvertToProvider");
				expression = Expression.Call(Expression.Constant(value), method, Expression.Convert(expression, typeof(object)));
			}
		}
		return Expression.Lambda<Func<object, T0>>(Expression.Convert(expression, typeof(T0)), new ParameterExpression[1]
		{
			parameterExpression
		}).Compile();
	}

	public static Action<object, object> CreateSetter(Type i, PathParser s)
	{
		return CompileSetter<object>(i, s);
	}

	public static Action<object, object> CreateSetterFromMembers(Type i, params MemberInfo[] s)
	{
		return CompileSetterFromMembers<object>(i, s);
	}

	/// <summary>
	/// Builds an Action that assigns value to the last member of the path. When T0 differs from the
	/// member type, a registered converter's ConvertFromProvider is used first. Failing that, int,
	/// uint, long and ulong members and their nullable forms go through Convert.ToXxx(object), so
	/// "42" or 42L becomes 42. Any other member type gets a plain cast.
	/// </summary>
	public static Action<object, T0> CompileSetter<T0>(Type i, PathParser s)
	{
		Expression expression = null;
		ParameterExpression parameterExpression = Expression.Parameter(typeof(object), "obj");
		expression = Expression.Convert(parameterExpression, i);
		expression = ApplyMemberPath(expression, s);
		ParameterExpression valueExpr = Expression.Parameter(typeof(T0), "value");
		Expression fromExpr = valueExpr;
		if (typeof(T0) != expression.Type)
		{
			IBulkValueConverter value = null;
			if (BulkOperationManager.ValueConverters != null && BulkOperationManager.ValueConverters.TryGetValue(expression.Type, out value))
			{
				MethodInfo method = typeof(IBulkValueConverter).GetMethod("ConvertFromProvider");
				// ConvertFromProvider receives the target member type as a constant, and its
				// result is cast to that type.
				fromExpr = Expression.Convert(Expression.Call(Expression.Constant(value), method, Expression.Constant(expression.Type), fromExpr), expression.Type);
			}
			else if (expression.Type == typeof(int) || expression.Type == typeof(int?))
			{
				fromExpr = Expression.Call(typeof(Convert).GetMethod("ToInt32", new Type[1]
				{
					typeof(object)
				}), fromExpr);
			}
			else if (expression.Type == typeof(uint) || expression.Type == typeof(uint?))
			{
				fromExpr = Expression.Call(typeof(Convert).GetMethod("ToUInt32", new Type[1]
				{
					typeof(object)
				}), fromExpr);
			}
			else if (expression.Type == typeof(long) || expression.Type == typeof(long?))
			{
				fromExpr = Expression.Call(typeof(Convert).GetMethod("ToInt64", new Type[1]
				{
					typeof(object)
				}), fromExpr);
			}
			else if (expression.Type == typeof(ulong) || expression.Type == typeof(ulong?))
			{
				fromExpr = Expression.Call(typeof(Convert).GetMethod("ToUInt64", new Type[1]
				{
					typeof(object)
				}), fromExpr);
			}
			else
			{
				fromExpr = Expression.Convert(valueExpr, expression.Type);
			}
		}
		// For a member type that differs from T0 and is not a nullable integer, a null value takes
		// its own branch. There the null is assigned by a plain cast and never reaches the
		// converter.
		if (!(typeof(T0) == expression.Type) && expression.Type != typeof(int?) && expression.Type != typeof(uint?) && expression.Type != typeof(long?) && expression.Type != typeof(ulong?))
		{
			BinaryExpression test = Expression.Equal(valueExpr, Expression.Constant(null));
			Expression ifTrue = Expression.Assign(expression, Expression.Convert(valueExpr, expression.Type));
			Expression ifFalse = Expression.Assign(expression, Expression.Convert(fromExpr, expression.Type));
			expression = Expression.IfThenElse(test, ifTrue, ifFalse);
		}
		else
		{
			// This covers matching types and nullable integer members. A second cast is added only
			// when needed, such as lifting Convert.ToInt32's int result to an int? member.
			expression = Expression.Assign(expression, (fromExpr.Type == expression.Type) ? fromExpr : Expression.Convert(fromExpr, expression.Type));
		}
		return Expression.Lambda<Action<object, T0>>(expression, new ParameterExpression[2]
		{
			parameterExpression,
			valueExpr
		}).Compile();
	}

	/// <summary>
	/// A simpler form of CompileSetter with no Convert.ToXxx handling and no null branch. A
	/// differing value either goes through a registered converter or is cast directly, so the
	/// string "42" for an int member fails at call time.
	/// </summary>
	public static Action<object, T0> CompileSetterFromMembers<T0>(Type i, params MemberInfo[] s)
	{
		Expression expression = null;
		if (s.Length == 0)
		{
			throw new InvalidOperationException("Atleast one members must be declared.");
		}
		ParameterExpression parameterExpression = Expression.Parameter(typeof(object), "obj");
		expression = Expression.Convert(parameterExpression, i);
		MemberInfo[] array = s;
		for (int num2 = 0; num2 < array.Length; num2++)
		{
			MemberInfo memberInfo = array[num2];
			expression = ((!(memberInfo is PropertyInfo)) ? Expression.Field(expression, (FieldInfo)memberInfo) : Expression.Property(expression, (PropertyInfo)memberInfo));
		}
		ParameterExpression valueExpr = Expression.Parameter(typeof(T0), "value");
		Expression fromExpr = valueExpr;
		if (typeof(T0) != expression.Type)
		{
			IBulkValueConverter value = null;
			if (BulkOperationManager.ValueConverters != null && BulkOperationManager.ValueConverters.TryGetValue(expression.Type, out value))
			{
				MethodInfo method = typeof(IBulkValueConverter).GetMethod("ConvertFromProvider");
				fromExpr = Expression.Convert(Expression.Call(Expression.Constant(value), method, Expression.Constant(expression.Type), fromExpr), expression.Type);
			}
			else
			{
				fromExpr = Expression.Convert(valueExpr, expression.Type);
			}
		}
		expression = Expression.Assign(expression, fromExpr);
		return Expression.Lambda<Action<object, T0>>(expression, new ParameterExpression[2]
		{
			parameterExpression,
			valueExpr
		}).Compile();
	}

	public static Func<object, object[], T0> CompileMethodInvoker<T0>(Type i, string s, params Type[] @as)
	{
		if (string.IsNullOrEmpty(s))
		{
			throw new InvalidOperationException("Invalid path, at least one member must be declared");
		}
		string[] array = s.Split('.');
		ParameterExpression parameterExpression = Expression.Parameter(typeof(object), "obj");
		ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object[]), "params");
		Expression expression = Expression.Convert(parameterExpression, i);
		List<Expression> list = new List<Expression>();
		UnaryExpression firstExpression = Expression.Convert(Expression.ArrayIndex(parameterExpression2, Expression.Constant(0)), @as[0]);
		list.Add(firstExpression);
		string methodName = array[0].Substring(0, array[0].IndexOf_InvariantCulture_Core("("));
		// Expression.Call resolves the method by name on the static type i and the argument's
		// type. No match throws while building.
		expression = Expression.Call(expression, methodName, null, list.ToArray());
		// The result is cast only when T0 is not object.
		if (typeof(T0) != typeof(object))
		{
			return Expression.Lambda<Func<object, object[], T0>>(Expression.Convert(expression, typeof(T0)), new ParameterExpression[2]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		return Expression.Lambda<Func<object, object[], T0>>(expression, new ParameterExpression[2]
		{
			parameterExpression,
			parameterExpression2
		}).Compile();
	}

	/// <summary>
	/// Splits the path on dots and resolves each segment with ApplyPathSegments, so "Items[0].Name"
	/// reaches the Name of the first item. The value is cast to the final member's type before
	/// assignment.
	/// </summary>
	public static Action<object, object> CompilePathSetter(Type i, string s)
	{
		if (string.IsNullOrEmpty(s))
		{
			throw new InvalidOperationException("Invalid path, at least one member must be declared");
		}
		string[] array = s.Split('.');
		ParameterExpression parameterExpression = Expression.Parameter(typeof(object), "obj");
		ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object), "value");
		Expression expression = Expression.Convert(parameterExpression, i);
		expression = ApplyPathSegments(expression, array);
		UnaryExpression unaryExpression = Expression.Convert(parameterExpression2, expression.Type);
		return Expression.Lambda<Action<object, object>>(Expression.Assign(expression, unaryExpression), new ParameterExpression[2]
		{
			parameterExpression,
			parameterExpression2
		}).Compile();
	}

	/// <summary>
	/// Only nodes of kind Member add a step; all other node kinds are skipped.
	/// </summary>
	public static Expression ApplyMemberPath(Expression i, PathParser s)
	{
		foreach (QueryNode l in s.NodeItems)
		{
			if (l.Kind != NodeKind.Member)
			{
				continue;
			}
			// On a type that implements IDictionary<string, object>, the node name becomes the
			// indexer key, so "Foo" reads dict["Foo"]. The result has type object.
			if (typeof(IDictionary<string, object>).IsAssignableFrom(i.Type))
			{
				i = Expression.Convert(i, typeof(IDictionary<string, object>));
				ConstantExpression key = Expression.Constant(l.Name, typeof(string));
				i = Expression.Property(i, "Item", key);
				continue;
			}
			i = AccessorHelper.PropertyOrField(i, l.Name);
		}
		return i;
	}

	/// <summary>
	/// Handles three kinds of segment: a bracketed index such as "[0]" or "['key']", pipe-separated
	/// alternatives such as "Name|Title", and a plain member name.
	/// </summary>
	public static Expression ApplyPathSegments(Expression i, string[] s)
	{
		string[] array = s;
		foreach (string text in array)
		{
			if (text.Contains("["))
			{
				PropertyInfo[] properties = i.Type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				string name = null;
				int num = 0;
				PropertyInfo prop;
				// Picks the first property with index parameters, in reflection order, as the
				// indexer to use.
				while (true)
				{
					if (num < properties.Length)
					{
						prop = properties[num];
						if (prop.GetIndexParameters().Length != 0)
						{
							name = prop.Name;
							break;
						}
						num++;
						continue;
					}
					break;
				}
				// The segment must be exactly "[...]", because the first and last characters are
				// dropped; "[3]" gives "3".
				string text2 = text.Substring(1, text.Length - 2);
				// A value with any quote character is passed to a string indexer with its outer
				// quotes removed. For example, ["a"] looks up the key a.
				if (text2.Contains("\"") || text2.Contains("'"))
				{
					ConstantExpression index = Expression.Constant(text2.Trim('"', '\''), typeof(string));
					i = Expression.Property(i, name, index);
				}
				else
				{
					// Unquoted text is parsed as an int index, so "[2]" indexes with 2. Text that
					// is not numeric throws FormatException while building.
					ConstantExpression index2 = Expression.Constant(Convert.ToInt32(text2), typeof(int));
					i = Expression.Property(i, name, index2);
				}
			}
			else
			{
				string text3 = text;
				// Tries each alternative in order, checking for a property before a field, and the
				// first match wins. If no alternative matches, the segment is skipped and the
				// expression stays unchanged.
				if (text.Contains("|"))
				{
					string[] array2 = text.Split('|');
					string[] array3 = array2;
					foreach (string text4 in array3)
					{
						if (i.Type.GetProperty(text4, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null)
						{
							i = Expression.Property(i, text4);
							break;
						}
						if (i.Type.GetField(text4, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null)
						{
							i = Expression.Field(i, text4);
							break;
						}
					}
				}
				else
				{
					i = AccessorHelper.PropertyOrField(i, text3);
				}
			}
		}
		return i;
	}
}
