/*
 * Folds a binary or shift operator whose two operands are both constants into one expression at
 * build time, and builds Add or Remove calls on an ICollection<T>. The folding methods validate
 * both constants and pick one type code: PromoteNumericTypes chooses it for binary operators, and
 * the left operand alone chooses it for shifts. They convert each boxed value to that type and
 * hand the pair to a type-specific fold helper. A case with no helper, or a helper that returns
 * null, ends in an EvalException naming the operator and both operand types, and an
 * OverflowException is rethrown with the node's position attached. ApplyOperator is the
 * non-constant path: it builds both operand subtrees and passes them to CompileBinary with a
 * caller-supplied combining delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.Helper;

#pragma warning disable CS0612, CS0618, CS1591
#pragma warning disable 219, 162

internal static partial class ExpressionBuilder
{
	/// <summary>
	/// Folds a binary operator over two constants. Item1 of the promoted pair picks the switch case
	/// and Item2 picks the nullable helper. With an enum operand, only the add, subtract, bitwise,
	/// equality and relational kinds tested below are allowed; any other operator on an enum gives
	/// the operand-type error.
	/// </summary>
	internal static Expression FoldBinaryConstants(ExpressionScope scope, SyntaxNode node, ConstantExpression left, ConstantExpression right)
	{
		ExpressionErrors.ValidateExpression(left, node);
		ExpressionErrors.ValidateExpression(right, node);

		Expression result;
		// Keeps the enum type, taken from the left operand first, so that a numeric result can be
		// turned back into that enum at the end.
		Type enumType = TypeExtensions.IsEnumType(left.Type) ? left.Type : (TypeExtensions.IsEnumType(right.Type) ? right.Type : null);
		var promoted = PromoteNumericTypes(left, right);
		// These are the operands' own type codes. Where one already equals the promoted code, its
		// boxed value is unboxed directly; otherwise Convert.ToX widens it, e.g. an int operand
		// under a long promotion goes through Convert.ToInt64.
		TypeCode leftCode = TypeExtensions.GetTypeCode(left.Type), rightCode = TypeExtensions.GetTypeCode(right.Type);
		if (enumType == null || node.Kind == SyntaxKind.AddExpression || node.Kind == SyntaxKind.SubtractExpression || node.Kind == SyntaxKind.BitwiseAndExpression || node.Kind == SyntaxKind.BitwiseOrExpression || node.Kind == SyntaxKind.ExclusiveOrExpression || node.Kind == SyntaxKind.EqualsExpression || node.Kind == SyntaxKind.NotEqualsExpression || node.Kind == SyntaxKind.GreaterThanExpression || node.Kind == SyntaxKind.GreaterThanOrEqualExpression || node.Kind == SyntaxKind.LessThanExpression || node.Kind == SyntaxKind.LessThanOrEqualExpression)
		{
			try
			{
				switch (promoted.Item1)
				{
					case TypeCode.Boolean:
					{
						// Boolean, Char and String have no nullable fold, so a nullable promotion
						// of them leaves result null and ends in the operand-type error.
						if (promoted.Item2)
						{
							result = null;
						}
						else
						{
							// A non-nullable bool fold needs both values as bool. The same choice
							// between unboxing and Convert repeats in every case below.
							result = FoldBooleanBinary(scope, node, leftCode == promoted.Item1 ? (bool)left.Value : Convert.ToBoolean(left.Value), rightCode == promoted.Item1 ? (bool)right.Value : Convert.ToBoolean(right.Value));
						}

						break;
					}

					case TypeCode.Char:
					{
						if (promoted.Item2)
						{
							result = null;
						}
						else
						{
							result = FoldCharBinary(scope, node, leftCode == promoted.Item1 ? (char)left.Value : Convert.ToChar(left.Value), rightCode == promoted.Item1 ? (char)right.Value : Convert.ToChar(right.Value));
						}

						break;
					}

					case TypeCode.Int32:
					{
						if (promoted.Item2)
						{
							// In the nullable path a null boxed value is cast straight to int?
							// instead of going through Convert, because Convert.ToInt32(null)
							// would return 0 and the helper would fold 0 instead of null.
							result = FoldNullableIntBinary(scope, node, leftCode == promoted.Item1 || left.Value == null ? (int?)left.Value : Convert.ToInt32(left.Value), rightCode == promoted.Item1 || right.Value == null ? (int?)right.Value : Convert.ToInt32(right.Value));
						}
						else
						{
							result = FoldIntBinary(scope, node, leftCode == promoted.Item1 ? (int)left.Value : Convert.ToInt32(left.Value), rightCode == promoted.Item1 ? (int)right.Value : Convert.ToInt32(right.Value));
						}

						break;
					}

					case TypeCode.UInt32:
					{
						if (promoted.Item2)
						{
							result = FoldNullableUIntBinary(scope, node, leftCode == promoted.Item1 || left.Value == null ? (uint?)left.Value : Convert.ToUInt32(left.Value), rightCode == promoted.Item1 || right.Value == null ? (uint?)right.Value : Convert.ToUInt32(right.Value));
						}
						else
						{
							result = FoldUIntBinary(scope, node, leftCode == promoted.Item1 ? (uint)left.Value : Convert.ToUInt32(left.Value), rightCode == promoted.Item1 ? (uint)right.Value : Convert.ToUInt32(right.Value));
						}

						break;
					}

					case TypeCode.Int64:
					{
						if (promoted.Item2)
						{
							result = FoldNullableLongBinary(scope, node, leftCode == promoted.Item1 || left.Value == null ? (long?)left.Value : Convert.ToInt64(left.Value), rightCode == promoted.Item1 || right.Value == null ? (long?)right.Value : Convert.ToInt64(right.Value));
						}
						else
						{
							result = FoldLongBinary(scope, node, leftCode == promoted.Item1 ? (long)left.Value : Convert.ToInt64(left.Value), rightCode == promoted.Item1 ? (long)right.Value : Convert.ToInt64(right.Value));
						}

						break;
					}

					case TypeCode.UInt64:
					{
						if (promoted.Item2)
						{
							result = FoldNullableULongBinary(scope, node, leftCode == promoted.Item1 || left.Value == null ? (ulong?)left.Value : Convert.ToUInt64(left.Value), rightCode == promoted.Item1 || right.Value == null ? (ulong?)right.Value : Convert.ToUInt64(right.Value));
						}
						else
						{
							result = FoldULongBinary(scope, node, leftCode == promoted.Item1 ? (ulong)left.Value : Convert.ToUInt64(left.Value), rightCode == promoted.Item1 ? (ulong)right.Value : Convert.ToUInt64(right.Value));
						}

						break;
					}

					case TypeCode.Single:
					{
						if (promoted.Item2)
						{
							result = FoldNullableFloatBinary(scope, node, leftCode == promoted.Item1 || left.Value == null ? (float?)left.Value : Convert.ToSingle(left.Value), rightCode == promoted.Item1 || right.Value == null ? (float?)right.Value : Convert.ToSingle(right.Value));
						}
						else
						{
							result = FoldFloatBinary(scope, node, leftCode == promoted.Item1 ? (float)left.Value : Convert.ToSingle(left.Value), rightCode == promoted.Item1 ? (float)right.Value : Convert.ToSingle(right.Value));
						}

						break;
					}

					case TypeCode.Double:
					{
						if (promoted.Item2)
						{
							result = BuildNullableDoubleBinary(scope, node, leftCode == promoted.Item1 || left.Value == null ? (double?)left.Value : Convert.ToDouble(left.Value), rightCode == promoted.Item1 || right.Value == null ? (double?)right.Value : Convert.ToDouble(right.Value));
						}
						else
						{
							result = BuildDoubleBinary(scope, node, leftCode == promoted.Item1 ? (double)left.Value : Convert.ToDouble(left.Value), rightCode == promoted.Item1 ? (double)right.Value : Convert.ToDouble(right.Value));
						}

						break;
					}

					case TypeCode.Decimal:
					{
						if (promoted.Item2)
						{
							result = BuildNullableDecimalBinary(scope, node, leftCode == promoted.Item1 || left.Value == null ? (decimal?)left.Value : Convert.ToDecimal(left.Value), rightCode == promoted.Item1 || right.Value == null ? (decimal?)right.Value : Convert.ToDecimal(right.Value));
						}
						else
						{
							result = BuildDecimalBinary(scope, node, leftCode == promoted.Item1 ? (decimal)left.Value : Convert.ToDecimal(left.Value), rightCode == promoted.Item1 ? (decimal)right.Value : Convert.ToDecimal(right.Value));
						}

						break;
					}

					case TypeCode.DateTime:
					{
						if (promoted.Item2)
						{
							result = BuildNullableDateTimeBinary(scope, node, leftCode == promoted.Item1 || left.Value == null ? (DateTime?)left.Value : Convert.ToDateTime(left.Value), rightCode == promoted.Item1 || right.Value == null ? (DateTime?)right.Value : Convert.ToDateTime(right.Value));
						}
						else
						{
							result = BuildDateTimeBinary(scope, node, leftCode == promoted.Item1 ? (DateTime)left.Value : Convert.ToDateTime(left.Value), rightCode == promoted.Item1 ? (DateTime)right.Value : Convert.ToDateTime(right.Value));
						}

						break;
					}

					case TypeCode.String:
					{
						if (promoted.Item2)
						{
							result = null;
						}
						else
						{
							// A char operand becomes a one-character string constant before
							// folding, e.g. 'a' + "b" folds over "a" and "b". leftCode still holds
							// Char afterwards, so the call below reads the value with ToString.
							if (left.Type == typeof(char))
							{
								left = Expression.Constant(left.Value.ToString());
							}

							if (right.Type == typeof(char))
							{
								right = Expression.Constant(right.Value.ToString());
							}

							// Equality and inequality fold only when both sides are strings after
							// the char step, so comparing a string with, say, an int is rejected
							// rather than compared as text.
							if (node.Kind == SyntaxKind.EqualsExpression || node.Kind == SyntaxKind.NotEqualsExpression)
							{
								if (left.Type != typeof(string) || right.Type != typeof(string))
								{
									result = null;
									break;
								}
							}

							// For other operators a non-string operand is turned into text with
							// ToString, e.g. "a" + 1 folds over "a" and "1".
							result = BuildStringBinary(scope, node, leftCode == promoted.Item1 ? (string)left.Value : left.Value.ToString(), rightCode == promoted.Item1 ? (string)right.Value : right.Value.ToString());
						}

						break;
					}

					// Any other promoted type code leaves result null, which becomes the
					// operand-type error below.
					default:
					{
						result = null;
						break;
					}
				}
			}
			catch (OverflowException)
			{
				// An overflow from a fold helper or a Convert.ToX call is rethrown with the node's
				// position. Decimal gets its own message, as decimal arithmetic throws on overflow
				// whether or not checked mode is on.
				if (promoted.Item1 == TypeCode.Decimal)
				{
					var decimalInner = ExpressionErrors.CreateContextException("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
					throw new OverflowException("Evaluation of the decimal constant expression failed", decimalInner);
				}

				var inner = ExpressionErrors.CreateContextException("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
				throw new OverflowException("The operation overflows at compile time in checked mode", inner);
			}
		}
		else
		{
			// This is an enum operand under an operator kind outside the allowed list.
			result = null;
		}

		// Reached for an unsupported type code, a disallowed enum operator, a rejected string
		// comparison or a helper that returned null.
		if (result == null)
		{
			var errorContext = ExpressionErrors.CreateContextException("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
			throw new EvalException(ExpressionErrors.FormatMessage("Operator '{0}' cannot be applied to operands of type '{1}' and '{2}'", node.Operation.ToString(), left.Type, right.Type, node), errorContext);
		}

		// Restores the enum when the result keeps the promoted numeric type, and casts the result
		// to ConstantExpression on that assumption. E.g. if Flags.A = 1 and Flags.B = 2 are
		// promoted to Int32, A | B folds to int 3 and becomes Flags 3. A comparison folds to bool,
		// whose type code differs, so it stays bool.
		if (enumType != null && TypeExtensions.GetTypeCode(result.Type) == promoted.Item1)
		{
			// Enum minus enum stays the underlying number rather than an enum value.
			if (!(node.Kind == SyntaxKind.SubtractExpression && TypeExtensions.IsEnumType(left.Type) && TypeExtensions.IsEnumType(right.Type)))
			{
				result = Expression.Constant(Enum.ToObject(enumType, ((ConstantExpression)result).Value));
			}
		}

		return result;
	}

	/// <summary>
	/// Folds a shift over constants. The left operand alone picks the case, because the shift count
	/// is always read as an int. Any enum operand, on either side, is rejected with the
	/// operand-type error.
	/// </summary>
	internal static Expression FoldShiftConstants(ExpressionScope scope, SyntaxNode node, ConstantExpression left, ConstantExpression right)
	{
		ExpressionErrors.ValidateExpression(left, node);
		ExpressionErrors.ValidateExpression(right, node);

		Expression result;
		TypeCode leftCode = TypeExtensions.GetTypeCode(left.Type);
		// The count is read outside the try, so an OverflowException from converting it is not
		// wrapped with the node's position.
		var shiftCount = right.Type == typeof(int) ? (int)right.Value : Convert.ToInt32(right.Value);
		if (!TypeExtensions.IsEnumType(left.Type) && !TypeExtensions.IsEnumType(right.Type))
		{
			try
			{
				switch (leftCode)
				{
					case TypeCode.Boolean:
					{
						result = FoldNullOperation(scope, node, (bool)left.Value, shiftCount);
						break;
					}

					case TypeCode.Char:
					{
						result = FoldCharShift(scope, node, (char)left.Value, shiftCount);
						break;
					}

					case TypeCode.SByte:
					case TypeCode.Byte:
					case TypeCode.Int16:
					case TypeCode.UInt16:
					{
						// Small integer types are widened to int, as C# does for shift operands,
						// e.g. a byte 1 reaches the int fold as int 1.
						result = FoldIntBinary(scope, node, Convert.ToInt32(left.Value), shiftCount);
						break;
					}

					case TypeCode.Int32:
					{
						result = FoldIntBinary(scope, node, (int)left.Value, shiftCount);
						break;
					}

					case TypeCode.UInt32:
					{
						result = FoldUIntShift(scope, node, (uint)left.Value, shiftCount);
						break;
					}

					case TypeCode.Int64:
					{
						result = FoldLongShift(scope, node, (long)left.Value, shiftCount);
						break;
					}

					case TypeCode.UInt64:
					{
						result = FoldULongShift(scope, node, (ulong)left.Value, shiftCount);
						break;
					}

					case TypeCode.Single:
					{
						result = FoldFloatBinary(scope, node, (float)left.Value, shiftCount);
						break;
					}

					case TypeCode.Double:
					{
						result = BuildDoubleBinary(scope, node, (double)left.Value, shiftCount);
						break;
					}

					case TypeCode.Decimal:
					{
						// The count is widened to decimal so that the decimal helper receives two
						// decimals.
						result = BuildDecimalBinary(scope, node, (decimal)left.Value, (decimal)shiftCount);
						break;
					}

					case TypeCode.String:
					{
						result = BuildStringIntFallback(scope, node, (string)left.Value, shiftCount);
						break;
					}

					default:
					{
						result = null;
						break;
					}
				}
			}
			catch (OverflowException)
			{
				var inner = ExpressionErrors.CreateContextException("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
				throw new OverflowException("The operation overflows at compile time in checked mode", inner);
			}
		}
		else
		{
			result = null;
		}

		// Reached for an enum operand, an unsupported type code or a helper that returned null.
		if (result == null)
		{
			var errorContext = ExpressionErrors.CreateContextException("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
			throw new EvalException(ExpressionErrors.FormatMessage("Operator '{0}' cannot be applied to operands of type '{1}' and '{2}'", node.Operation.ToString(), left.Type, right.Type, node), errorContext);
		}

		return result;
	}

	/// <summary>
	/// Builds the call that adds value to a target implementing exactly one ICollection&lt;T&gt;,
	/// or removes it when isRemove is set. A value that is itself an IEnumerable&lt;&gt; is treated
	/// as a range of items; any other value is a single item converted to T.
	/// </summary>
	internal static Expression BuildCollectionAddRemove(Expression target, Expression value, SyntaxNode node, bool isRemove = false)
	{
		MethodInfo method = null;
		// Matches by generic definition name only, so any interface named ICollection`1 counts.
		// More than one match is rejected, and zero matches make the Single below throw
		// InvalidOperationException.
		var collectionCount = target.Type.GetInterfaces().Count(type => type.IsGenericType && type.GetGenericTypeDefinition().Name == "ICollection`1");
		if (collectionCount > 1)
		{
			throw ExpressionErrors.CreateException("Oops! The left expression must inherit from the `ICollection<>` interface in the method `AddRemoveICollection`", node.Left);
		}

		var collectionType = target.Type.GetInterfaces().Single(type => type.IsGenericType && type.GetGenericTypeDefinition().Name == "ICollection`1");
		var elementType = collectionType.GetGenericArguments()[0];
		// A string added to a string collection is one item, even though string is
		// IEnumerable<char>. With an ICollection<char> target the same string takes the range path
		// and each char is added.
		if (!(elementType == typeof(string) && value.Type == typeof(string)) && value.Type.GetInterfaces().Count(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)) > 0)
		{
			bool isStaticCall = true;
			// Single throws if the value implements IEnumerable<> for more than one element type.
			var sourceElementType = value.Type.GetInterfaces().Single(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
			if (sourceElementType != elementType)
			{
				// A conversion level of -1 marks types with no usable conversion. Otherwise the
				// items are wrapped in Enumerable.Cast<T>, e.g. an int[] bound for
				// ICollection<object> becomes Cast<object>(value).
				if (OverloadResolver.GetConversionLevel(sourceElementType, elementType) == -1)
				{
					throw ExpressionErrors.CreateException("Oops! The type `" + sourceElementType.FullName + "` is not compatible with the type `" + elementType.FullName + "` in the method `AddRemoveICollection`.", node);
				}

				// Finds the one-parameter generic Cast on Enumerable by reflection and closes it
				// over the collection's element type.
				value = Expression.Call(typeof(Enumerable).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(candidate => candidate.IsGenericMethod && candidate.GetGenericMethodDefinition().Name == "Cast" && candidate.GetParameters().Length == 1).First().MakeGenericMethod(elementType), value);
			}

			if (isRemove)
			{
				// RemoveRange is a static generic helper closed over the element type and called
				// with the target and the items, cast if they needed it.
				method = InternalPublicMethod.RemoveRangeMethod.MakeGenericMethod(elementType);
			}
			else
			{
				// The filter is keyed on ICollection of the source element type, not the
				// collection's. The first public instance method on the target that it accepts is
				// called on the target; the static AddRangeMethod is used only when none is found.
				var filter = new CollectionMethodFilter();
				filter.CollectionType = typeof(ICollection<>).MakeGenericType(sourceElementType);
				var addMethods = target.Type.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(filter.IsMatch).ToList();
				if (addMethods.Count > 0)
				{
					isStaticCall = false;
					method = addMethods.First();
				}
				else
				{
					method = InternalPublicMethod.AddRangeMethod.MakeGenericMethod(elementType);
				}
			}

			// The static helpers take the collection as their first argument. An instance method
			// found by the filter is called on the target with the items alone.
			if (!isStaticCall)
			{
				return Expression.Call(target, method, value);
			}

			return Expression.Call(method, target, value);
		}

		var constant = value as ConstantExpression;
		// For a string collection, a char constant becomes a string constant now, through
		// ToStringSafe. Any other non-string value is boxed to object and passed through
		// ToStringSafeMethod at run time.
		if (elementType == typeof(string) && constant != null && constant.Type == typeof(char))
		{
			value = Expression.Constant(InternalPublicMethod.ToStringSafe(constant.Value));
		}
		else if (elementType == typeof(string) && value.Type != typeof(string))
		{
			value = Expression.Call(InternalPublicMethod.ToStringSafeMethod, Expression.Convert(value, typeof(object)));
		}

		// Any remaining mismatch gets an explicit Convert unless GetConversionLevel reports -1,
		// e.g. an int value for ICollection<long> becomes Convert(value, long) if that level is
		// not -1.
		if (elementType != value.Type)
		{
			if (OverloadResolver.GetConversionLevel(value.Type, elementType) == -1)
			{
				throw ExpressionErrors.CreateException("Oops! The type `" + value.Type.FullName + "` is not compatible with the type `" + elementType.FullName + "` in the method `AddRemoveICollection`.", node);
			}

			value = Expression.Convert(value, elementType);
		}

		// Add and Remove are taken from the ICollection<T> interface, so the call goes through the
		// interface even if the target type declares its own. Remove's bool result becomes the
		// value of the expression.
		if (isRemove)
		{
			method = collectionType.GetMethod("Remove", BindingFlags.Instance | BindingFlags.Public);
		}
		else
		{
			method = collectionType.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public);
		}

		return Expression.Call(target, method, value);
	}

	/// <summary>
	/// Builds the left subtree first, then the right, and lets CompileBinary combine them with the
	/// given delegate. Only the left operand goes through ValidateExpression here.
	/// </summary>
	internal static Expression ApplyOperator(ExpressionScope scope, SyntaxNode node, Func<Expression, Expression, Expression> operation)
	{
		var built = BuildExpression(scope, node.Left, null, false);
		Expression left = built;
		Expression right = BuildExpression(scope, node.Right, null, false);
		ExpressionErrors.ValidateExpression(left, node.Left);

		return CompileBinary(scope, node, left, right, operation);
	}
}
