/*
 * Turns a parsed syntax tree into a System.Linq.Expressions tree by switching on each node's kind,
 * recursing into child nodes and calling helper builders for operators, member access, calls and
 * lambdas. Statements are collected in ExpressionScope objects. Child scopes hold variables, the
 * break and continue labels of loops, and the collected expressions, which CreateBody later wraps
 * into a block. The scope also carries mutable mode state, such as the overflow kind, the
 * comma-declaration type and a function flag; some cases set this state before a nested build and
 * restore it afterwards. Some cases rewrite node.Kind for good, while others put the original kind
 * back after rebuilding the node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.Helper;
using System.Globalization;
using System.Dynamic;
using System.Reflection;

internal static partial class ExpressionBuilder
{
    /// <summary>
    /// Builds the expression for one node in the given scope and returns it, or null when no case
    /// produces one, for example for a kind the switch does not handle. target is the expression
    /// that a member, method, index, cast or unary node applies to; the UnaryContainer case
    /// supplies it as it walks an access chain. When addToScope is true, the result is also
    /// appended to scope.Expressions at the end, unless the node is Root or the case already added
    /// its statements itself.
    /// </summary>
    internal static Expression BuildExpression(ExpressionScope scope, SyntaxNode node, Expression target = null, bool addToScope = false)
    {
        // result stays null for kinds the switch does not handle. The UnaryContainer case treats a
        // null head as a cue to try type resolution instead.
        Expression result = null;
        // isAdded marks the cases that already pushed their statements into the scope, so the
        // final step does not append the result a second time.
        bool isAdded = false;
        // context is used only by the exponent cases, whose BuildPower and BuildPowerAssign
        // delegates come from it.
        BuildContext context = new BuildContext { Scope = scope, Node = node };

        // The loop body runs once: each case ends with a switch break, and the final break after
        // the scope step leaves the loop. A break inside a case, as in the string folding branch,
        // only ends the switch, so the scope step still runs.
        while (true)
        {
            switch (node.Kind)
            {
                case SyntaxKind.Literal:
                    // A Literal with a Left child is a declaration. An explicit type creates a
                    // variable of that type named by the token. The type may be a single token
                    // other than var, or a UnaryContainer such as a qualified or generic name.
                    if (node.Left != null && (node.Left.Kind == SyntaxKind.UnaryContainer || node.Left.Token.Value != "var"))
                    {
                        Type declaredType = ExpressionBuilder.ResolveTypeForExpression(scope, node.Left, true);
                        result = scope.CreateVariable(declaredType, node.Token.Value);
                    }
                    else
                    {
                        // scope.scopeType is set by the CommaContainer case while it builds the
                        // later items of a declaration list, so in int a = 1, b the bare b is
                        // declared with the same type as the first item.
                        if (scope.scopeType != null)
                        {
                            result = scope.CreateVariable(scope.scopeType, node.Token.Value);
                        }
                        else if (scope.isFunctionScope)
                        {
                            // isFunctionScope is switched on by the UnaryContainer retry near the
                            // end of this method; in that state a name is resolved as a type and
                            // returned as a Type constant. Expression.Constant without an explicit
                            // type takes the runtime type of the value, which is not typeof(Type).
                            // The member and method access cases use that difference to tell a
                            // static target from an ordinary Type value.
                            result = Expression.Constant(ExpressionBuilder.ResolveTypeForExpression(scope, node, true));
                        }
                        else
                        {
                            // Otherwise the name is looked up as a value. A null result here lets
                            // the UnaryContainer case try to read the name as a type instead.
                            result = scope.GetValueExpressionOrNull(scope, node.Token.Value);
                        }
                    }

                    break;
                case SyntaxKind.Char:
                    result = Expression.Constant(node.Token.Value[0]);
                    break;
                case SyntaxKind.String:
                    result = Expression.Constant(node.Token.Value);
                    break;
                case SyntaxKind.Hexadecimal:
                    {
                        // A hexadecimal literal without a suffix first tries the configured
                        // default number type. If that type cannot hold the value, or is not an
                        // integral type, useDefaultType is cleared and the suffix rules below
                        // decide.
                        bool useDefaultType = node.Token.NumericSubKind == SyntaxKind.None && scope.globalScope.DefaultNumberType != DefaultNumberType.None;
                        if (useDefaultType)
                        {
                            // With AllowHexSpecifier, int.TryParse reads the digits as raw
                            // two's-complement bits, so 80000000 parses as -2147483648. The >= 0
                            // test rejects such values, so a literal with the top bit set is never
                            // turned into a negative number.
                            if (scope.globalScope.DefaultNumberType == DefaultNumberType.Int && int.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int intValue) && intValue >= 0)
                            {
                                result = Expression.Constant(intValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.UInt && uint.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint uintValue))
                            {
                                result = Expression.Constant(uintValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.Long && long.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long longValue) && longValue >= 0)
                            {
                                result = Expression.Constant(longValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.ULong && ulong.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong ulongValue))
                            {
                                result = Expression.Constant(ulongValue);
                            }
                            else
                            {
                                useDefaultType = false;
                            }
                        }

                        // The suffix-driven chain tries the smallest type first. No suffix tries
                        // int, uint, long and ulong in that order; U allows uint and then ulong; L
                        // allows long and then ulong; UL allows only ulong. For example, FFFFFFFF
                        // with no suffix fails the int sign test and becomes the uint 4294967295.
                        if (useDefaultType == false)
                        {
                            if (node.Token.NumericSubKind == SyntaxKind.None && int.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int intValue) && intValue >= 0)
                            {
                                result = Expression.Constant(intValue);
                            }
                            else if ((node.Token.NumericSubKind == SyntaxKind.None || node.Token.NumericSubKind == SyntaxKind.NumberU) && uint.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint uintValue))
                            {
                                result = Expression.Constant(uintValue);
                            }
                            else if ((node.Token.NumericSubKind == SyntaxKind.None || node.Token.NumericSubKind == SyntaxKind.NumberL) && long.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long longValue) && longValue >= 0)
                            {
                                result = Expression.Constant(longValue);
                            }
                            else if ((node.Token.NumericSubKind == SyntaxKind.None || node.Token.NumericSubKind == SyntaxKind.NumberU || node.Token.NumericSubKind == SyntaxKind.NumberL || node.Token.NumericSubKind == SyntaxKind.NumberUL) && ulong.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong ulongValue))
                            {
                                result = Expression.Constant(ulongValue);
                            }
                            else
                            {
                                // Reached when no type allowed by the suffix can hold the digits,
                                // for example a 17-digit value such as 1FFFFFFFFFFFFFFFF. It is
                                // also reached for a suffix the chain does not list.
                                throw ExpressionErrors.Create("Integral constant is too large", node);
                            }
                        }
                    }

                    break;
                case SyntaxKind.Number:
                    {
                        // Decimal integer tokens follow the same two-stage pattern as hexadecimal
                        // ones, but are parsed with NumberStyles.None. Only digits are accepted:
                        // no sign, group separator, decimal point or surrounding spaces.
                        bool isDefaultKind = node.Token.NumericSubKind == SyntaxKind.None;
                        // The default type applies only to tokens without a suffix, so a token
                        // such as 5L ignores it.
                        bool useDefaultType = isDefaultKind && scope.globalScope.DefaultNumberType != DefaultNumberType.None;
                        if (useDefaultType)
                        {
                            // With a floating or decimal default, a plain integer token such as 12
                            // becomes 12f, 12.0 or 12m. When the default type cannot parse the
                            // digits, useDefaultType is cleared. For example, with an Int default,
                            // 3000000000 overflows int, and the chain below turns it into a uint.
                            if (scope.globalScope.DefaultNumberType == DefaultNumberType.Int && int.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int intValue))
                            {
                                result = Expression.Constant(intValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.UInt && uint.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out uint uintValue))
                            {
                                result = Expression.Constant(uintValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.Long && long.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out long longValue))
                            {
                                result = Expression.Constant(longValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.ULong && ulong.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out ulong ulongValue))
                            {
                                result = Expression.Constant(ulongValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.Float && float.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out float floatValue))
                            {
                                result = Expression.Constant(floatValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.Double && double.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out double doubleValue))
                            {
                                result = Expression.Constant(doubleValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.Decimal && decimal.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out decimal decimalValue))
                            {
                                result = Expression.Constant(decimalValue);
                            }
                            else
                            {
                                useDefaultType = false;
                            }
                        }

                        if (useDefaultType == false)
                        {
                            // Same widening order as the hexadecimal chain but without the sign
                            // test, because NumberStyles.None never yields a negative value. For
                            // example, 5000000000 with a U suffix fails uint, skips long because
                            // that step allows only no suffix or L, and becomes a ulong. F, D and
                            // M suffixes bypass the integral steps and parse as float, double or
                            // decimal.
                            if (isDefaultKind && int.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int intValue))
                            {
                                result = Expression.Constant(intValue);
                            }
                            else if ((isDefaultKind || node.Token.NumericSubKind == SyntaxKind.NumberU) && uint.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out uint uintValue))
                            {
                                result = Expression.Constant(uintValue);
                            }
                            else if ((isDefaultKind || node.Token.NumericSubKind == SyntaxKind.NumberL) && long.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out long longValue))
                            {
                                result = Expression.Constant(longValue);
                            }
                            else if ((isDefaultKind || node.Token.NumericSubKind == SyntaxKind.NumberU || node.Token.NumericSubKind == SyntaxKind.NumberL || node.Token.NumericSubKind == SyntaxKind.NumberUL) && ulong.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out ulong ulongValue))
                            {
                                result = Expression.Constant(ulongValue);
                            }
                            else if (node.Token.NumericSubKind == SyntaxKind.NumberF && float.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out float floatValue))
                            {
                                result = Expression.Constant(floatValue);
                            }
                            else if (node.Token.NumericSubKind == SyntaxKind.NumberD && double.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out double doubleValue))
                            {
                                result = Expression.Constant(doubleValue);
                            }
                            else if (node.Token.NumericSubKind == SyntaxKind.NumberM && decimal.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out decimal decimalValue))
                            {
                                result = Expression.Constant(decimalValue);
                            }
                            else
                            {
                                // Reached when the digits overflow every type the suffix allows,
                                // such as a 21-digit token with no suffix, which exceeds ulong.
                                throw ExpressionErrors.Create("Integral constant is too large", node);
                            }
                        }
                    }
                    break;
                case SyntaxKind.Real:
                    {
                        // Real tokens are parsed with AllowDecimalPoint and AllowExponent under
                        // the invariant culture. The separator is therefore always a dot, and a
                        // leading sign is not accepted.
                        bool isDefaultKind = node.Token.NumericSubKind == SyntaxKind.None;
                        // Only Float, Double and Decimal defaults are tried here. An integral
                        // default such as Int matches none of the branches, clears useDefaultType
                        // and leaves the token to the suffix chain, so 1.5 stays a double.
                        bool useDefaultType = isDefaultKind && scope.globalScope.DefaultNumberType != DefaultNumberType.None;
                        if (useDefaultType)
                        {
                            if (scope.globalScope.DefaultNumberType == DefaultNumberType.Float && float.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out float floatValue))
                            {
                                result = Expression.Constant(floatValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.Double && double.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out double doubleValue))
                            {
                                result = Expression.Constant(doubleValue);
                            }
                            else if (scope.globalScope.DefaultNumberType == DefaultNumberType.Decimal && decimal.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal decimalValue))
                            {
                                result = Expression.Constant(decimalValue);
                            }
                            else
                            {
                                useDefaultType = false;
                            }
                        }

                        if (useDefaultType == false)
                        {
                            // Without a suffix, a real token becomes a double; the F suffix gives
                            // float, and M, as well as D, is parsed with its own type.
                            if (node.Token.NumericSubKind == SyntaxKind.NumberF && float.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out float floatValue))
                            {
                                result = Expression.Constant(floatValue);
                            }
                            else if ((isDefaultKind || node.Token.NumericSubKind == SyntaxKind.NumberD) && double.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out double doubleValue))
                            {
                                result = Expression.Constant(doubleValue);
                            }
                            else if (node.Token.NumericSubKind == SyntaxKind.NumberM && decimal.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal decimalValue))
                            {
                                result = Expression.Constant(decimalValue);
                            }
                            else
                            {
                                // Reached when parsing fails for the type chosen by the suffix, or
                                // when an integral suffix such as U or L is put on a real token,
                                // since no branch here accepts those.
                                throw ExpressionErrors.Create("Integral constant is too large", node);
                            }
                        }
                    }

                    break;
                case SyntaxKind.FalseKeyword:
                    result = Expression.Constant(false);
                    break;
                case SyntaxKind.NullKeyword:
                    result = Expression.Constant(null);
                    break;
                case SyntaxKind.TrueKeyword:
                    result = Expression.Constant(true);
                    break;
                // Type keywords produce a constant holding the Type object itself. The
                // UnaryContainer chain reads such a constant as a static target, so int.MaxValue
                // is resolved against typeof(int).
                case SyntaxKind.BoolKeyword:
                    result = Expression.Constant(typeof(bool));
                    break;
                case SyntaxKind.ByteKeyword:
                    result = Expression.Constant(typeof(byte));
                    break;
                case SyntaxKind.CharKeyword:
                    result = Expression.Constant(typeof(char));
                    break;
                case SyntaxKind.DecimalKeyword:
                    result = Expression.Constant(typeof(decimal));
                    break;
                case SyntaxKind.DoubleKeyword:
                    result = Expression.Constant(typeof(double));
                    break;
                case SyntaxKind.FloatKeyword:
                    result = Expression.Constant(typeof(float));
                    break;
                case SyntaxKind.IntKeyword:
                    result = Expression.Constant(typeof(int));
                    break;
                case SyntaxKind.LongKeyword:
                    result = Expression.Constant(typeof(long));
                    break;
                case SyntaxKind.ObjectKeyword:
                    result = Expression.Constant(typeof(object));
                    break;
                case SyntaxKind.SByteKeyword:
                    result = Expression.Constant(typeof(sbyte));
                    break;
                case SyntaxKind.ShortKeyword:
                    result = Expression.Constant(typeof(short));
                    break;
                case SyntaxKind.StringKeyword:
                    result = Expression.Constant(typeof(string));
                    break;
                case SyntaxKind.UIntKeyword:
                    result = Expression.Constant(typeof(uint));
                    break;
                case SyntaxKind.ULongKeyword:
                    result = Expression.Constant(typeof(ulong));
                    break;
                case SyntaxKind.UShortKeyword:
                    result = Expression.Constant(typeof(ushort));
                    break;
                case SyntaxKind.VoidKeyword:
                    result = Expression.Constant(typeof(void));
                    break;
                // as resolves its right operand as a type, and BuildTypedOperation applies
                // Expression.TypeAs to the left operand. TypeAs gives null instead of failing when
                // the value has another type.
                case SyntaxKind.AsKeyword:
                    Type asType = ExpressionBuilder.ResolveTypeForExpression(scope, node.Right, false);
                    result = ExpressionBuilder.BuildTypedOperation(scope, node, asType, Expression.TypeAs);
                    break;
                // await becomes a direct GetAwaiter().GetResult() call pair on the awaited value,
                // so the result is obtained in place and no continuation is built. Both methods
                // are looked up by name on static types: first on the awaitable, then on the
                // awaiter type the first call returns.
                case SyntaxKind.AwaitKeyword:
                    {
                        result = ExpressionBuilder.BuildExpression(scope, node.Body, null, false);
                        ExpressionErrors.EnsureNotNull(result, node.Body);

                        MethodInfo getAwaiterMethod = result.Type.GetMethod("GetAwaiter");
                        result = Expression.Call(result, getAwaiterMethod);

                        MethodInfo getResultMethod = result.Type.GetMethod("GetResult");
                        result = Expression.Call(result, getResultMethod);
                    }

                    break;
                case SyntaxKind.BreakKeyword:
                    // break jumps to the label scope.GetBreakLabel returns. Expression.Loop in the
                    // loop cases places that label right after each loop, and the switch case
                    // marks it right after the switch.
                    result = Expression.Break(scope.GetBreakLabel(null));
                    break;
                case SyntaxKind.CheckedKeyword:
                    // checked(expr) with an operand sets the scope's overflow mode to Checked only
                    // while that operand is built, then restores the previous mode. A checked
                    // block without an operand is compiled in a separate scope of kind Checked
                    // instead.
                    if (node.Statement != null)
                    {
                        OverflowMode previousMode = scope.scopeKind;
                        scope.scopeKind = OverflowMode.Checked;

                        result = ExpressionBuilder.BuildExpression(scope, node.Statement, null, false);
                        scope.scopeKind = previousMode;
                    }
                    else
                    {
                        result = ExpressionBuilder.CompileExpression(scope.CreateScopeOfKind(OverflowMode.Checked), node.Body, null, true);
                    }

                    break;
                case SyntaxKind.ConstKeyword:
                    // isLoopScope is set on the current scope only while the right side is built,
                    // and is then set to false, whatever value it held before.
                    scope.isLoopScope = true;
                    result = ExpressionBuilder.BuildExpression(scope, node.Right, target, addToScope);
                    scope.isLoopScope = false;
                    break;
                case SyntaxKind.ContinueKeyword:
                    // continue jumps to the scope's continue label. Each loop case below places
                    // that label only when HasContinueLabel reports it was requested.
                    result = Expression.Continue(scope.GetContinueLabel(null));
                    break;
                case SyntaxKind.DefaultKeyword:
                   // default(T) becomes Expression.Default of the resolved type: zero for value
                   // types and null for reference types.
                   result = Expression.Default(ExpressionBuilder.ResolveTypeForExpression(scope, node.Statement, false));
                   break;
                case SyntaxKind.DoKeyword:
                    {
                        // In a do loop the body runs before the test. The loop scope is created
                        // with both flags true, as every loop scope here is, and
                        // InitializeLoopScope ties it to the enclosing scope before any statement
                        // is built.
                        ExpressionScope loopScope = scope.CreateChildScope(true, true);
                        ExpressionBuilder.InitializeLoopScope(scope, loopScope);
                        ExpressionBuilder.BuildExpression(loopScope, node.Body, null, true);

                        // The continue label goes after the body but before the test, so continue
                        // in a do loop still evaluates the condition.
                        if (loopScope.HasContinueLabel())
                        {
                            loopScope.Expressions.Add(Expression.Label(loopScope.GetContinueLabel(null)));
                        }

                        // The condition is built against the enclosing scope rather than the loop
                        // scope. A false condition breaks out of the loop; a true one falls
                        // through to the next turn of Expression.Loop.
                        ConditionalExpression condition = Expression.IfThenElse(ExpressionBuilder.BuildExpression(scope, node.Statement, null, false), Expression.Empty(), Expression.Break(loopScope.GetBreakLabel(null)));
                        loopScope.Expressions.Add(condition);

                        // Expression.Loop repeats its body until a break to the given label, which
                        // it places right after the loop.
                        result = Expression.Loop(loopScope.CreateBody(), loopScope.GetBreakLabel(null));
                    }

                    break;
                case SyntaxKind.ElseKeyword:
                    // else gets no node of its own in the result. Its body is built straight into
                    // the current scope, which is the else scope when reached from the if case,
                    // and isAdded stops the final step from adding a duplicate.
                    ExpressionBuilder.BuildExpression(scope, node.Body, null, true);
                    isAdded = true;
                    break;
                case SyntaxKind.ForKeyword:
                    {
                        // In a for loop, the outer scope owns the initializer's variables, so the
                        // condition, iterator and body can see them and the variables are scoped
                        // to the loop. The loop scope nested inside it supplies the break and
                        // continue labels. The statement's children are the initializer, the
                        // condition and an optional iterator.
                        ExpressionScope outerScope = scope.CreateChildScope(false, false);
                        Expression initializer = ExpressionBuilder.BuildExpression(outerScope, node.Statement.Children[0]);
                        ExpressionScope loopScope = outerScope.CreateChildScope(true, true);
                        ExpressionBuilder.InitializeLoopScope(scope, loopScope);

                        Expression condition = ExpressionBuilder.BuildExpression(loopScope, node.Statement.Children[1]);
                        // With only two parts there is no iterator. An empty expression takes its
                        // place, so it can be appended below without a null check.
                        Expression iterator = node.Statement.Children.Count == 3 ? ExpressionBuilder.BuildExpression(loopScope, node.Statement.Children[2]) : Expression.Empty();

                        ExpressionBuilder.BuildExpression(loopScope, node.Body, null, true);

                        // The continue label sits after the body and before the iterator, so
                        // continue in a for loop still runs the iterator: for (i = 0; i < 3; i++)
                        // { continue; } still reaches i++.
                        if (loopScope.HasContinueLabel())
                        {
                            loopScope.Expressions.Add(Expression.Label(loopScope.GetContinueLabel(null)));
                        }

                        loopScope.Expressions.Add(iterator);

                        Expression loopBody = loopScope.CreateBody();
                        Expression breakExpression = Expression.Break(loopScope.GetBreakLabel(null));
                        // A null condition gives a loop that only a break, return or goto can
                        // leave. Otherwise each turn tests the condition and breaks out when it is
                        // false.
                        Expression loop = Expression.Loop(condition != null ? Expression.IfThenElse(condition, loopBody, breakExpression) : loopBody, loopScope.GetBreakLabel(null));

                        // The initializer runs once, before the loop. The combined block is added
                        // to the outer scope, whose CreateBody wraps it together with the outer
                        // scope's variables.
                        result = initializer == null ? loop : Expression.Block(initializer, loop);
                        outerScope.Expressions.Add(result);
                        result = outerScope.CreateBody();
                    }

                    break;
                case SyntaxKind.ForEachKeyword:
                    {
                        // foreach is expanded into GetEnumerator, MoveNext and Current calls on an
                        // enumerator variable held in an outer scope. Children[0].Inner is the in
                        // expression. Its Right is the collection, and its Left is the item
                        // declaration: that node's Left is the declared type and its token is the
                        // item name.
                        ExpressionScope outerScope = scope.CreateChildScope(false, false);
                        Expression collection = null;

                        // A range such as 1..3 builds a block of constants. When every element is
                        // a constant, the block becomes a new List<T> initialised with them, where
                        // T is the block's type; 1..3 therefore iterates a List<int> holding 1, 2
                        // and 3. Any other range result is iterated as it is.
                        if (node.Statement.Children[0].Inner.Right != null && node.Statement.Children[0].Inner.Right.Kind == SyntaxKind.RangeArrayExpression)
                        {
                            Expression rangeExpression = ExpressionBuilder.BuildExpression(outerScope, node.Statement.Children[0].Inner.Right, null, false);

                            if (rangeExpression is BlockExpression && ((BlockExpression) rangeExpression).Expressions != null)
                            {
                                if (((BlockExpression) rangeExpression).Expressions.All(item => item is ConstantExpression == true))
                                {
                                    var rangeItems = ((BlockExpression) rangeExpression).Expressions;
                                    var rangeType = ((BlockExpression) rangeExpression).Type;
                                    collection = Expression.ListInit(Expression.New(typeof (List<>).MakeGenericType(rangeType).GetConstructor(Type.EmptyTypes)), rangeItems);
                                }
                                else
                                {
                                    collection = rangeExpression;
                                }
                            }
                            else
                            {
                                collection = rangeExpression;
                            }
                        }
                        else
                        {
                            collection = ExpressionBuilder.BuildExpression(outerScope, node.Statement.Children[0].Inner.Right, null, false);
                        }

                        ExpressionErrors.EnsureNotNull(collection, node);

                        // GetEnumerator is looked up by name on the collection's static type, so a
                        // method declared on a concrete type is preferred. When none is found,
                        // IEnumerable.GetEnumerator is used.
                        MethodInfo getEnumeratorMethod = collection.Type.GetMethod("GetEnumerator");

                        if (getEnumeratorMethod == null)
                        {
                            getEnumeratorMethod = typeof(IEnumerable).GetMethod("GetEnumerator");
                        }

                        // A collection typed as object is first converted to IEnumerable so the
                        // interface method can be called on it. The conversion fails at run time
                        // if the value is not enumerable.
                        if (collection.Type == typeof (object))
                        {
                            collection = Expression.Convert(collection, typeof(IEnumerable));
                        }

                        var getEnumeratorCall = Expression.Call(collection, getEnumeratorMethod);
                        // The enumerator variable lives in the outer scope and is assigned once,
                        // before the loop starts.
                        var enumeratorVariable = outerScope.CreateVariable(getEnumeratorCall.Type);
                        outerScope.Expressions.Add(Expression.Assign(enumeratorVariable, getEnumeratorCall));

                        var moveNextMethod = getEnumeratorCall.Type.GetMethod("MoveNext");

                        // Type.GetMethod on an interface type does not search the interfaces it
                        // inherits, so for IEnumerator<T> MoveNext is not found directly. It is
                        // taken from the non-generic IEnumerator instead. Current is declared on
                        // IEnumerator<T> itself, so GetProperty finds it.
                        if (moveNextMethod == null && typeof (IEnumerator).IsAssignableFrom(getEnumeratorCall.Type))
                        {
                            moveNextMethod = typeof (IEnumerator).GetMethod("MoveNext");
                        }

                        MethodCallExpression moveNextCall = Expression.Call(enumeratorVariable, moveNextMethod);
                        PropertyInfo currentProperty = getEnumeratorCall.Type.GetProperty("Current");
                        MemberExpression currentAccess = Expression.Property(enumeratorVariable, currentProperty);

                        // With var, the item takes the type of Current. Otherwise the declared
                        // type is resolved, and Current is converted to it when the types differ.
                        // For example, foreach (int x in list) over a non-generic list unboxes
                        // each object Current to int.
                        Type itemType = node.Statement.Children[0].Inner.Left.Left.Token.Value == "var" ? currentAccess.Type : ExpressionBuilder.ResolveTypeForExpression(outerScope, node.Statement.Children[0].Inner.Left.Left, false);
                        var itemVariable = outerScope.CreateVariable(itemType, node.Statement.Children[0].Inner.Left.Token.Value);

                        // The loop scope is a child of the outer scope, so the body sees the item
                        // and enumerator variables. The loop scope also supplies the break and
                        // continue labels.
                        ExpressionScope loopScope = outerScope.CreateChildScope(true, true);
                        InitializeLoopScope(scope, loopScope);

                        // The item is assigned at the start of each iteration. The body's
                        // statements are appended to the same scope after this assignment.
                        var assignItem = itemVariable.Type != currentAccess.Type ? Expression.Assign(itemVariable, Expression.Convert(currentAccess, itemVariable.Type)) : Expression.Assign(itemVariable, currentAccess);
                        loopScope.Expressions.Add(assignItem);

                        ExpressionBuilder.BuildExpression(loopScope, node.Body, null, true);

                        var loopBody = loopScope.CreateBody();
                        var breakExpression = Expression.Break(loopScope.GetBreakLabel(null));
                        // Each turn calls MoveNext: true runs the body, and false breaks out of
                        // the loop.
                        var loopCondition = Expression.IfThenElse(moveNextCall, loopBody, breakExpression);

                        // Passing the continue label to Expression.Loop places it at the top of
                        // each iteration, so continue goes straight to the next MoveNext call.
                        result = loopScope.HasContinueLabel() ? Expression.Loop(loopCondition, loopScope.GetBreakLabel(null), loopScope.GetContinueLabel(null)) : Expression.Loop(loopCondition, loopScope.GetBreakLabel(null));
                        outerScope.Expressions.Add(result);
                        result = outerScope.CreateBody();
                    }

                    break;
                case SyntaxKind.GotoKeyword:
                    // goto resolves its target label by name through the scope. The ColonToken
                    // case declares labels.
                    result = Expression.Goto(scope.ResolveLabel(node.Right.Token.Value));
                    break;
                case SyntaxKind.IfKeyword:
                    {
                        Expression condition = ExpressionBuilder.BuildExpression(scope, node.Statement, null, false);
                        // A condition typed as object is unboxed to bool by Expression.Convert, so
                        // a non-bool value fails at run time rather than when the tree is built.
                        if (condition != null && condition.Type == typeof(object))
                        {
                            condition = Expression.Convert(condition, typeof(bool));
                        }

                        // The then and else branches are built in separate child scopes. Variables
                        // declared in one branch stay local to it, and each scope's CreateBody
                        // becomes that branch's body.
                        ExpressionScope thenScope = scope.CreateChildScope(false, false);
                        ExpressionBuilder.BuildExpression(thenScope, node.Body, null, true);

                        if (node.Right != null)
                        {
                            ExpressionScope elseScope = scope.CreateChildScope(false, false);
                            ExpressionBuilder.BuildExpression(elseScope, node.Right, null, true);

                            result = Expression.IfThenElse(condition, thenScope.CreateBody(), elseScope.CreateBody());
                        }
                        else
                        {
                            result = Expression.IfThen(condition, thenScope.CreateBody());
                        }
                    }

                    break;
                case SyntaxKind.IsKeyword:
                case SyntaxKind.IsNotKeyword:
                    // is and is not first try to read the right operand as a type. Any exception
                    // in that attempt is swallowed and leaves isType null.
                    Type isType = null;

                    try
                    {
                        isType = ExpressionBuilder.ResolveTypeForExpression(scope, node.Right, false);
                    }
                    catch { }

                    // With a type, Expression.TypeIs tests the left operand; is not wraps the test
                    // in IsFalse.
                    if (isType != null)
                    {
                        if (node.Kind == SyntaxKind.IsNotKeyword)
                        {
                            result = Expression.IsFalse(ExpressionBuilder.BuildTypedOperation(scope, node, isType, Expression.TypeIs));
                        }
                        else
                        {
                            result = ExpressionBuilder.BuildTypedOperation(scope, node, isType, Expression.TypeIs);
                        }
                    }
                    else
                    {
                        // Without a type, the right operand is treated as a value and compared by
                        // equality. x is null therefore becomes x == null, and x is not null
                        // becomes x != null.
                        if (node.Kind == SyntaxKind.IsNotKeyword)
                        {
                            result = ExpressionBuilder.ApplyOperator(scope, node, Expression.NotEqual);
                        }
                        else
                        {
                            result = ExpressionBuilder.ApplyOperator(scope, node, Expression.Equal);
                        }
                    }

                    break;
                case SyntaxKind.NameofKeyword:
                    {
                        // nameof takes exactly one argument. Zero arguments, or two or more, are
                        // rejected before anything is built.
                        if (node.Statement.Children.Count == 0 || node.Statement.Children.Count > 1)
                        {
                            throw ExpressionErrors.Create("Oops! The 'nameof' keyword requires exactly one argument.", node);
                        }

                        SyntaxNode argument = node.Statement.Children[0];

                        // A plain name yields itself. For a dotted access such as a.b.c, any
                        // access part that is not a generic type argument list makes the result
                        // the last part's name, giving c. When every part is a generic argument
                        // list, the head name is kept.
                        if (argument.Kind == SyntaxKind.Literal)
                        {
                            result = Expression.Constant(argument.Token.Value);
                        }
                        else if (argument.Kind == SyntaxKind.UnaryContainer)
                        {
                            string name = argument.Body.Token.Value;

                            foreach (var part in argument.Right.Children)
                            {
                                if (part.Kind != SyntaxKind.GenericTypeExpression)
                                {
                                    name = argument.Right.Children.Last().Body.Token.Value;
                                }
                            }

                            result = Expression.Constant(name);
                        }
                        else
                        {
                            throw ExpressionErrors.Create(string.Format("Oops! The 'nameof' keyword use un unsupported SyntaxKind: '{0}'", argument.Kind), node);
                        }
                    }

                    break;
                case SyntaxKind.NewKeyword:
                    result = ExpressionBuilder.BuildNewExpression(scope, node);
                    break;
                case SyntaxKind.ReturnKeyword:
                    if (node.Body != null)
                    {
                        // A return with a value fetches or creates the return label using the
                        // value's type. The value is then converted to the label's type, so the
                        // label's type, not the value's, decides what the return carries.
                        Expression returnValue = ExpressionBuilder.BuildExpression(scope, node.Body, null, false);
                        ExpressionErrors.EnsureNotNull(returnValue, node.Body);

                        LabelTarget returnLabel = scope.EnsureReturnLabel(returnValue.Type ?? typeof(object));
                        Type returnType = returnLabel.Type;

                        returnValue = ExpressionBuilder.ConvertExpression(returnValue, returnType);
                        result = Expression.Return(returnLabel, returnValue);
                    }
                    else
                    {
                        // A bare return jumps to the scope's return label without a value.
                        result = Expression.Return(scope.GetReturnLabel());
                    }

                    break;
                case SyntaxKind.SizeOfKeyword:
                        // sizeof gives fixed byte sizes for bool, char and the built-in numeric
                        // types, for example 2 for char and 16 for decimal. Any other type code is
                        // rejected with an error.
                        switch (TypeExtensions.GetTypeCode(ExpressionBuilder.ResolveTypeForExpression(scope, node.Statement, false)))
                        {
                            case TypeCode.Boolean:
                                result = Expression.Constant(1);
                                break;
                            case TypeCode.Char:
                                result = Expression.Constant(2);
                                break;
                            case TypeCode.SByte:
                                result = Expression.Constant(1);
                                break;
                            case TypeCode.Byte:
                                result = Expression.Constant(1);
                                break;
                            case TypeCode.Int16:
                                result = Expression.Constant(2);
                                break;
                            case TypeCode.UInt16:
                                result = Expression.Constant(2);
                                break;
                            case TypeCode.Int32:
                                result = Expression.Constant(4);
                                break;
                            case TypeCode.UInt32:
                                result = Expression.Constant(4);
                                break;
                            case TypeCode.Int64:
                                result = Expression.Constant(8);
                                break;
                            case TypeCode.UInt64:
                                result = Expression.Constant(8);
                                break;
                            case TypeCode.Single:
                                result = Expression.Constant(4);
                                break;
                            case TypeCode.Double:
                                result = Expression.Constant(8);
                                break;
                            case TypeCode.Decimal:
                                result = Expression.Constant(16);
                                break;
                            default:
                                throw ExpressionErrors.CreateWithType("Cannot take the size of a variable of a managed type {0}", node);
                        }

                    break;
                case SyntaxKind.SwitchKeyword:
                    {
                        // The switch scope supplies the break label that case bodies jump to. That
                        // label is marked right after the switch expression, so break leaves the
                        // switch.
                        ExpressionScope switchScope = scope.CreateChildScope(true, false);
                        Expression switchValue = ExpressionBuilder.BuildExpression(switchScope, node.Statement, null, false);
                        Expression defaultBody = null;
                        var switchCases = new List<SwitchCase>();

                        foreach (SyntaxNode caseNode in node.Children)
                        {
                            // Each case pairs a body built from caseNode.Body with one test value
                            // per child. Expression.Switch compares the switch value against these
                            // tests by equality.
                            var switchCase = Expression.SwitchCase(
                                ExpressionBuilder.BuildExpression(switchScope, caseNode.Body, null, false),
                                caseNode.Children.Select(testNode => ExpressionBuilder.BuildExpression(switchScope, testNode))
                            );

                            switchCases.Add(switchCase);
                        }

                        // Right holds the default section, if any. Without it, defaultBody stays
                        // null and unmatched values run no section.
                        if (node.Right != null)
                        {
                            defaultBody = ExpressionBuilder.BuildExpression(switchScope, node.Right, null, false);
                        }

                        switchScope.Expressions.Add(Expression.Switch(switchValue, defaultBody, switchCases.ToArray()));
                        switchScope.Expressions.Add(Expression.Label(switchScope.GetBreakLabel(null)));

                        result = switchScope.CreateBody();
                    }

                    break;
                case SyntaxKind.ThrowKeyword:
                    // throw with an operand throws that value. A bare throw becomes a rethrow,
                    // which is valid only inside a catch body.
                    if (node.Body != null)
                    {
                        result = Expression.Throw(ExpressionBuilder.BuildExpression(scope, node.Body, null, false));
                    }
                    else
                    {
                        result = Expression.Rethrow();
                    }

                    break;
                case SyntaxKind.TryKeyword:
                    {
                        // The try body is built in its own child scope. Its type is the one the
                        // catch and finally bodies below are created with.
                        ExpressionScope tryScope = scope.CreateChildScope(false, false);
                        ExpressionBuilder.BuildExpression(tryScope, node.Body, null, true);

                        Expression tryBody = tryScope.CreateBody();

                        bool hasCatch = node.Children != null && node.Children.Count > 0;
                        var catchBlocks = new List<CatchBlock>();

                        if (hasCatch)
                        {
                            foreach(var catchBlock in node.Children)
                            {
                                ParameterExpression exceptionParameter = null;
                                Type exceptionType = null;

                                // The exception type comes from the catch declaration. A typed
                                // variable such as Exception e is resolved from its Left. A single
                                // type name such as Exception is resolved from the child itself.
                                // An empty declaration leaves the type null, and any other shape
                                // is resolved from the whole statement.
                                if (catchBlock.Statement != null)
                                {
                                    if (catchBlock.Statement.Children.Count > 0 && catchBlock.Statement.Children[0].Left != null)
                                    {
                                        exceptionType = ExpressionBuilder.ResolveTypeForExpression(scope, catchBlock.Statement.Children[0].Left, false);
                                    }
                                    else if (catchBlock.Statement.Children.Count > 0 && catchBlock.Statement.Children.Count == 1)
                                    {
                                        exceptionType = ExpressionBuilder.ResolveTypeForExpression(scope, catchBlock.Statement.Children[0], false);
                                    }
                                    else if (catchBlock.Statement == null || catchBlock.Statement.Children.Count == 0)
                                    {
                                        exceptionType = null;
                                    }
                                    else
                                    {
                                        exceptionType = ExpressionBuilder.ResolveTypeForExpression(scope, catchBlock.Statement, false);
                                    }
                                }

                                // Each catch block has its own child scope, so the exception
                                // variable and any locals stay inside it.
                                var catchScope = scope.CreateChildScope(false, false);

                                if (exceptionType != null)
                                {
                                    // The parameter takes the declared name when the first child's
                                    // token has one; otherwise an unnamed parameter of that type
                                    // is created.
                                    if (!string.IsNullOrEmpty(catchBlock.Statement.Children[0].Token?.Value))
                                    {
                                        var parameterName = catchBlock.Statement.Children[0].Token.Value;
                                        exceptionParameter = catchScope.CreateInnerParameter(exceptionType, parameterName);
                                    }
                                    else
                                    {
                                        exceptionParameter = catchScope.CreateInnerParameter(exceptionType);
                                    }
                                }

                                ExpressionBuilder.BuildExpression(catchScope, catchBlock.Body, null, true);

                                // Catch bodies are created with the try body's type, because
                                // Expression.TryCatch requires the types of the catch bodies to
                                // match the try body.
                                var catchBody = catchScope.CreateBody(false, tryBody.Type);

                                // A catch with no declared type catches any Exception and exposes
                                // no variable.
                                if (exceptionType == null)
                                {
                                    catchBlocks.Add(Expression.Catch(typeof(Exception), catchBody));
                                }
                                else
                                {
                                    catchBlocks.Add(Expression.Catch(exceptionParameter, catchBody));
                                }
                            }
                        }

                        bool hasFinally = node.Right != null;
                        Expression finallyBody = null;

                        if (hasFinally)
                        {
                            ExpressionScope finallyScope = scope.CreateChildScope(false, false);
                            ExpressionBuilder.BuildExpression(finallyScope, node.Right.Body, null, true);

                            // Break, continue and return are all GotoExpression nodes in the
                            // expression library. This check therefore rejects any of them, as
                            // well as goto, among the statements collected for the finally clause.
                            if (finallyScope.Expressions.Any(expression => expression is GotoExpression))
                            {
                                throw ExpressionErrors.Create("Control cannot leave the body of a finally clause", node);
                            }

                            finallyBody = finallyScope.CreateBody(false, tryBody.Type);
                        }

                        // TryCatch or TryFinally is used when only one of the two clauses is
                        // present; the remaining case uses TryCatchFinally.
                        if (hasCatch && !hasFinally)
                        {
                            result = Expression.TryCatch(tryBody, catchBlocks.ToArray());
                        }
                        else if (!hasCatch && hasFinally)
                        {
                            result = Expression.TryFinally(tryBody, finallyBody);
                        }
                        else
                        {
                            result = Expression.TryCatchFinally(tryBody, finallyBody, catchBlocks.ToArray());
                        }
                    }

                    break;
                case SyntaxKind.TypeOfKeyword:
                    // typeof gives a constant declared with static type Type, unlike the type
                    // keywords above. typeof(X).Name therefore reads the Name property of the Type
                    // object instead of looking for a static member of X.
                    result = Expression.Constant(ExpressionBuilder.ResolveTypeForExpression(scope, node.Statement, true), typeof (Type));
                    break;
                case SyntaxKind.DefinedKeyword:
                    bool isDefined;

                    try
                    {
                        // defined(expr) is decided when the tree is built. The operand is built,
                        // and the constant is false if building throws, returns null, or
                        // IsUndefined flags the result.
                        Expression definedExpression = ExpressionBuilder.BuildExpression(scope, node.Statement, null, false);
                        isDefined = (definedExpression != null) && (!ExpressionBuilder.IsUndefined(definedExpression));
                    }
                    catch
                    {
                        isDefined = false;
                    }

                    result = Expression.Constant(isDefined);
                    break;
                case SyntaxKind.UncheckedKeyword:
                    // unchecked works like checked, but sets the overflow mode to Unchecked.
                    if (node.Statement != null)
                    {
                        OverflowMode previousMode = scope.scopeKind;
                        scope.scopeKind = OverflowMode.Unchecked;

                        result = ExpressionBuilder.BuildExpression(scope, node.Statement, null, false);
                        scope.scopeKind = previousMode;
                    }
                    else
                    {
                        result = ExpressionBuilder.CompileExpression(scope.CreateScopeOfKind(OverflowMode.Unchecked), node.Body, null, true);
                    }

                    break;
                case SyntaxKind.UsingKeyword:
                    {
                        // The resource and the body share one child scope, so a variable declared
                        // in the resource is visible in the body and scoped to the using
                        // statement.
                        ExpressionScope usingScope = scope.CreateChildScope(false, false);
                        Expression resource = ExpressionBuilder.BuildExpression(usingScope, node.Statement, null, false);
                        Expression usingBody = ExpressionBuilder.BuildExpression(usingScope, node.Body, null, false);

                        ExpressionErrors.EnsureNotNull(resource, node.Statement);

                        // For using (var r = ...) the resource is an assignment. It runs first,
                        // and Dispose is called on the assigned variable in a finally block after
                        // the body.
                        if (resource.NodeType == ExpressionType.Assign)
                        {
                            var disposeCall = Expression.Call(((BinaryExpression) resource).Left, "Dispose", new Type[0]);
                            var tryFinally = Expression.TryFinally(usingBody, disposeCall);

                            usingScope.Expressions.Add(Expression.Block(resource, tryFinally));
                        }
                        else
                        {
                            // Otherwise Dispose is called on the resource expression itself inside
                            // the finally block. Dispose is found by name on the resource's static
                            // type, so a type without a matching Dispose method fails when the
                            // tree is built.
                            var disposeCall = Expression.Call(resource, "Dispose", new Type[0]);
                            var tryFinally = Expression.TryFinally(usingBody, disposeCall);
                            usingScope.Expressions.Add(Expression.Block(tryFinally));
                        }

                        result = usingScope.CreateBody();
                    }

                    break;
                case SyntaxKind.WhileKeyword:
                    {
                        // In a while loop, the test runs before every iteration, including the
                        // first.
                        ExpressionScope loopScope = scope.CreateChildScope(true, true);
                        ExpressionBuilder.InitializeLoopScope(scope, loopScope);

                        Expression breakExpression = Expression.Break(loopScope.GetBreakLabel(null));

                        // The condition is built against the enclosing scope, while the body goes
                        // into the loop scope.
                        Expression condition = ExpressionBuilder.BuildExpression(scope, node.Statement, null, false);
                        ExpressionBuilder.BuildExpression(loopScope, node.Body, null, true);

                        Expression loopBody = loopScope.CreateBody();
                        var loopCondition = Expression.IfThenElse(condition, loopBody, breakExpression);
                        // As in foreach, a requested continue label is handed to Expression.Loop,
                        // which places it before the condition test, so continue re-evaluates the
                        // condition.
                        result = loopScope.HasContinueLabel() ? Expression.Loop(loopCondition, loopScope.GetBreakLabel(null), loopScope.GetContinueLabel(null)) : Expression.Loop(loopCondition, loopScope.GetBreakLabel(null));
                    }

                    break;
                case SyntaxKind.AddAssignmentExpression:
                    {
                        // += on a string becomes an AddAssign through StringConcatMethod. A
                        // constant right side is turned into its string at build time, so s += 5
                        // appends "5".
                        Expression left = ExpressionBuilder.BuildExpression(scope, node.Left, null, false);
                        Expression right = ExpressionBuilder.BuildExpression(scope, node.Right, null, false);

                        ExpressionErrors.EnsureNotNull(left, node.Left);

                        if (left.Type == typeof(string))
                        {
                            if (right is ConstantExpression)
                            {
                                right = Expression.Constant((right as ConstantExpression).Value.ToString());
                            }

                            ExpressionErrors.EnsureNotNull(right, node.Right);
                            result = Expression.AddAssign(left, right, ExpressionBuilder.StringConcatMethod);
                        }
                        else if (left.Type.Name == "RuntimeEventInfo")
                        {
                            // A left side whose type is RuntimeEventInfo, the reflection object of
                            // an event, is rejected with an error.
                            throw ExpressionErrors.Create("Oops! something is not yet supported.Contact our support team for more information or if you believe it's an error on our part: info@vendor.example", node.Left);
                        }
                        else
                        {
                            // Numeric += uses AddAssignChecked when scope.IsFirstKind is true and
                            // AddAssign otherwise. The same choice is made for -=, *=, +, -, * and
                            // unary minus below.
                            result = scope.IsFirstKind ? ExpressionBuilder.ApplyOperator(scope, node, Expression.AddAssignChecked) : ExpressionBuilder.ApplyOperator(scope, node, Expression.AddAssign);
                        }
                    }

                    break;
                case SyntaxKind.AndAssignmentExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.AndAssign);
                    break;
                case SyntaxKind.DivideAssignmentExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.DivideAssign);
                    break;
                case SyntaxKind.ExclusiveOrAssignmentExpression:
                    // With UseCaretForExponent on, ^= is treated as an exponent assignment.
                    // node.Kind is overwritten and the node is rebuilt, and the node keeps the new
                    // kind for any later build.
                    if (scope.globalScope.UseCaretForExponent)
                    {
                        node.Kind = SyntaxKind.ExponentAssignmentExpression;
                        result = ExpressionBuilder.BuildExpression(scope, node, target, addToScope);
                    }
                    else
                    {
                        result = ExpressionBuilder.ApplyOperator(scope, node, Expression.ExclusiveOrAssign);
                    }

                    break;
                case SyntaxKind.LeftShiftAssignmentExpression:
                    result = ExpressionBuilder.BuildBinaryOperation(scope, node, Expression.LeftShiftAssign);
                    break;
                case SyntaxKind.ModuloAssignmentExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.ModuloAssign);
                    break;
                case SyntaxKind.MultiplyAssignmentExpression:
                    result = scope.IsFirstKind ? ExpressionBuilder.ApplyOperator(scope, node, Expression.MultiplyAssignChecked) : ExpressionBuilder.ApplyOperator(scope, node, Expression.MultiplyAssign);
                    break;
                case SyntaxKind.OrAssignmentExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.OrAssign);
                    break;
                case SyntaxKind.RightShiftAssignmentExpression:
                    result = ExpressionBuilder.BuildBinaryOperation(scope, node, Expression.RightShiftAssign);
                    break;
                case SyntaxKind.SimpleAssignmentExpression:
                    result = ExpressionBuilder.BuildAssignmentExpression(scope, node);
                    break;
                case SyntaxKind.SubtractAssignmentExpression:
                    result = scope.IsFirstKind ? ExpressionBuilder.ApplyOperator(scope, node, Expression.SubtractAssignChecked) : ExpressionBuilder.ApplyOperator(scope, node, Expression.SubtractAssign);
                    break;
                case SyntaxKind.CoalesceExpression:
                    {
                        // Both sides of a ?? b are built up front, but Expression.Condition
                        // evaluates only the chosen branch, so b runs only when a is null.
                        Expression left = ExpressionBuilder.BuildExpression(scope, node.Left, null, false);
                        Expression right = ExpressionBuilder.BuildExpression(scope, node.Right, null, false);

                        ExpressionErrors.EnsureNotNull(left, node.Left);
                        ExpressionErrors.EnsureNotNull(right, node.Right);

                        // The null test is built on the original left operand; only afterwards is
                        // a Nullable<T> left replaced by its Value. int? a ?? 0 therefore gives a
                        // != null ? a.Value : 0, of type int.
                        BinaryExpression notNullCheck = Expression.NotEqual(left, Expression.Constant(null));

                        if (TypeExtensions.HasGenericArguments(left.Type) && left.Type.GetGenericTypeDefinition() == typeof (Nullable<>))
                        {
                            PropertyInfo valueProperty = left.Type.GetProperty("Value");
                            left = Expression.Property(left, valueProperty);
                        }

                        // The right side is converted to the left side's type after unwrapping, so
                        // both branches of the condition have the same type.
                        if (left.Type != right.Type)
                        {
                            right = Expression.Convert(right, left.Type);
                        }

                        result = Expression.Condition(notNullCheck, left, right);
                    }

                    break;
                case SyntaxKind.ConditionalExpression:
                    {
                        Expression test = ExpressionBuilder.BuildExpression(scope, node.Left, null, false);
                        Expression ifTrue = ExpressionBuilder.BuildExpression(scope, node.Right.Left, null, false);
                        Expression ifFalse = ExpressionBuilder.BuildExpression(scope, node.Right.Right, null, false);

                        ExpressionErrors.EnsureNotNull(test, node.Left);
                        ExpressionErrors.EnsureNotNull(ifTrue, node.Right.Left);
                        ExpressionErrors.EnsureNotNull(ifFalse, node.Right.Right);

                        // When the branch types differ, each branch is converted to the type
                        // GetPromotedType picks for the pair.
                        if (ifTrue.Type != ifFalse.Type)
                        {
                            Type promotedType = ExpressionBuilder.GetPromotedType(ifTrue.Type, ifFalse.Type);

                            if (ifTrue.Type != promotedType)
                            {
                                // A throw branch is not converted. It is rebuilt as a Throw typed
                                // like the other branch, so c ? 1 : throw e yields an int-typed
                                // condition. The other branch is left unconverted when its partner
                                // is a throw.
                                if (node.Right.Left.Kind == SyntaxKind.ThrowKeyword)
                                {
                                    ifTrue = Expression.Throw(((UnaryExpression) ifTrue).Operand, ifFalse.Type);
                                }
                                else if (node.Right.Right.Kind != SyntaxKind.ThrowKeyword)
                                {
                                    ifTrue = Expression.Convert(ifTrue, promotedType);
                                }
                            }

                            if (ifFalse.Type != promotedType)
                            {
                                if (node.Right.Right.Kind == SyntaxKind.ThrowKeyword)
                                {
                                    ifFalse = Expression.Throw(((UnaryExpression) ifFalse).Operand, ifTrue.Type);
                                }
                                else if (node.Right.Left.Kind != SyntaxKind.ThrowKeyword)
                                {
                                    ifFalse = Expression.Convert(ifFalse, promotedType);
                                }
                            }
                        }

                        // A test that is not bool is converted to bool; for example, an object
                        // holding true is unboxed at run time.
                        if (test.Type != typeof (bool))
                        {
                            test = Expression.Convert(test, typeof(bool));
                        }

                        result = Expression.Condition(test, ifTrue, ifFalse);
                    }

                    break;
                case SyntaxKind.LogicalOrExpression:
                    // || and && map to OrElse and AndAlso, which skip the right side when the left
                    // side decides the result.
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.OrElse);
                    break;
                case SyntaxKind.LogicalAndExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.AndAlso);
                    break;
                case SyntaxKind.BitwiseOrExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.Or);
                    break;
                case SyntaxKind.ExclusiveOrExpression:
                    // With UseCaretForExponent on, a ^ b is an exponent. The node is rewritten to
                    // ExponentExpression and rebuilt, and it keeps that kind.
                    if (scope.globalScope.UseCaretForExponent)
                    {
                        node.Kind = SyntaxKind.ExponentExpression;
                        result = ExpressionBuilder.BuildExpression(scope, node, target, addToScope);
                    }
                    else
                    {
                        result = ExpressionBuilder.ApplyOperator(scope, node, Expression.ExclusiveOr);
                    }

                    break;
                case SyntaxKind.BitwiseAndExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.And);
                    break;
                case SyntaxKind.EqualsExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.Equal);
                    break;
                case SyntaxKind.NotEqualsExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.NotEqual);
                    break;
                case SyntaxKind.LessThanExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.LessThan);
                    break;
                case SyntaxKind.LessThanOrEqualExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.LessThanOrEqual);
                    break;
                case SyntaxKind.GreaterThanExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.GreaterThan);
                    break;
                case SyntaxKind.GreaterThanOrEqualExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.GreaterThanOrEqual);
                    break;
                case SyntaxKind.LeftShiftExpression:
                    result = ExpressionBuilder.BuildBinaryOperation(scope, node, Expression.LeftShift);
                    break;
                case SyntaxKind.RightShiftExpression:
                    result = ExpressionBuilder.BuildBinaryOperation(scope, node, Expression.RightShift);
                    break;
                case SyntaxKind.AddExpression:
                    {
                        Expression left = ExpressionBuilder.BuildExpression(scope, node.Left, null, false);
                        Expression right = ExpressionBuilder.BuildExpression(scope, node.Right, null, false);

                        ExpressionErrors.EnsureNotNull(left, node.Left);
                        ExpressionErrors.EnsureNotNull(right, node.Right);

                        // With AllowAddSubtractOperatorToCollection on, a left side whose type
                        // implements an interface with IEnumerable in its name is handed to
                        // BuildCollectionAddRemove. That call passes false here and true in the
                        // subtract case.
                        if (scope.globalScope.AllowAddSubtractOperatorToCollection && left.Type.GetInterfaces().Where(interfaceType => interfaceType.Name.Contains("IEnumerable")).Count() > 0)
                        {
                            result = ExpressionBuilder.BuildCollectionAddRemove(left, right, node, false);
                        }
                        else if (left.Type == typeof(string) || right.Type == typeof(string))
                        {
                            // String concatenation applies when either side is typed string.
                            var leftConstant = left as ConstantExpression;
                            var rightConstant = right as ConstantExpression;

                            // Two constants are folded at build time when both hold values, or
                            // when one is null and the other is typed string. A null side yields
                            // the other constant, so "a" + null gives "a" with no call.
                            if (leftConstant != null && rightConstant != null && (leftConstant.Value != null && rightConstant.Value != null || leftConstant.Value == null && rightConstant.Type == typeof(string) || rightConstant.Value == null && leftConstant.Type == typeof(string)))
                            {
                                if (leftConstant.Value == null)
                                {
                                    result = rightConstant;
                                    break;
                                }

                                if (rightConstant.Value == null)
                                {
                                    result = leftConstant;
                                    break;
                                }

                                // FoldBinaryConstants combines the two constant values now, so no
                                // concatenation runs at run time.
                                result = ExpressionBuilder.FoldBinaryConstants(scope, node, leftConstant, rightConstant);
                                break;
                            }

                            // Char constants are replaced by their string form at build time, so
                            // that side needs no run-time conversion.
                            if (leftConstant != null && leftConstant.Type == typeof (char))
                            {
                                left = Expression.Constant(InternalPublicMethod.ToStringSafe(leftConstant.Value));
                            }

                            if (rightConstant != null && rightConstant.Type == typeof (char))
                            {
                                right = Expression.Constant(InternalPublicMethod.ToStringSafe(rightConstant.Value));
                            }

                            // Any other side that is not a string is boxed to object and passed
                            // through ToStringSafe at run time before the two strings are
                            // concatenated.
                            if (left.Type != typeof(string))
                            {
                                left = Expression.Call(InternalPublicMethod.ToStringSafeMethod, Expression.Convert(left, typeof(object)));
                            }

                            if (right.Type != typeof(string))
                            {
                                right = Expression.Call(InternalPublicMethod.ToStringSafeMethod, Expression.Convert(right, typeof(object)));
                            }

                            result = Expression.Call(ExpressionBuilder.StringConcatMethod, left, right);
                        }
                        else
                        {
                            // Addition without strings is built by CompileBinary with the
                            // AddChecked or Add factory.
                            result = scope.IsFirstKind ? ExpressionBuilder.CompileBinary(scope, node, left, right, Expression.AddChecked) : ExpressionBuilder.CompileBinary(scope, node, left, right, Expression.Add);
                        }
                    }

                    break;
                case SyntaxKind.SubtractExpression:
                    {
                        Expression left = ExpressionBuilder.BuildExpression(scope, node.Left, null, false);
                        Expression right = ExpressionBuilder.BuildExpression(scope, node.Right, null, false);

                        ExpressionErrors.EnsureNotNull(left, node.Left);
                        ExpressionErrors.EnsureNotNull(right, node.Right);

                        if (scope.globalScope.AllowAddSubtractOperatorToCollection && left.Type.GetInterfaces().Where(interfaceType => interfaceType.Name.Contains("IEnumerable")).Count() > 0)
                        {
                            result = ExpressionBuilder.BuildCollectionAddRemove(left, right, node, true);
                        }
                        else
                        {
                            result = scope.IsFirstKind ? ExpressionBuilder.ApplyOperator(scope, node, Expression.SubtractChecked) : ExpressionBuilder.ApplyOperator(scope, node, Expression.Subtract);
                        }
                    }

                    break;
                case SyntaxKind.MultiplyExpression:
                    result = scope.IsFirstKind ? ExpressionBuilder.ApplyOperator(scope, node, Expression.MultiplyChecked) : ExpressionBuilder.ApplyOperator(scope, node, Expression.Multiply);
                    break;
                case SyntaxKind.DivideExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.Divide);
                    break;
                case SyntaxKind.ModuloExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.Modulo);
                    break;
                case SyntaxKind.BitwiseNotExpression:
                    // Both ~ and ! use Expression.Not, which is bitwise on integral operands and
                    // logical on bool.
                    result = ExpressionBuilder.BuildUnary(scope, node, target, Expression.Not);
                    break;
                case SyntaxKind.CastExpression:
                    {
                        Type castType = ExpressionBuilder.ResolveTypeForExpression(scope, node.Statement, true);
                        if (castType == null)
                        {
                            throw ExpressionErrors.Create("Oops! The type was not found.", node);
                        }

                        // With dynamic resolution enabled, casting an object-typed value to a type
                        // whose type code is not Object, such as int or string, calls the generic
                        // DynamicCast<T> at run time. That method is found by reflection,
                        // including non-public members. Other casts use Expression.Convert.
                        if (!scope.globalScope.DisableDynamicResolution && target.Type == typeof(object) && TypeExtensions.GetTypeCode(castType) != TypeCode.Object)
                        {
                            result = Expression.Call(typeof(ExpressionBuilder).GetMethod("DynamicCast", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(castType), target);
                        }
                        else
                        {
                            // A char constant cast to string becomes a one-character string
                            // constant, since Expression.Convert has no char-to-string conversion.
                            if (target is ConstantExpression && target.Type == typeof(char) && castType == typeof(string))
                            {
                                target = Expression.Constant(new string((char) ((ConstantExpression) target).Value, 1));
                            }

                            // No Convert node is added when the type already matches.
                            result = target.Type != castType ? Expression.Convert(target, castType) : target;
                        }
                    }

                    break;
                case SyntaxKind.LogicalNotExpression:
                    result = ExpressionBuilder.BuildUnary(scope, node, target, Expression.Not);
                    break;
                case SyntaxKind.PreDecrementExpression:
                    // The increment and decrement operators use the assign forms, which write the
                    // new value back to the target.
                    result = ExpressionBuilder.BuildUnary(scope, node, target, Expression.PreDecrementAssign);
                    break;
                case SyntaxKind.PreIncrementExpression:
                    result = ExpressionBuilder.BuildUnary(scope, node, target, Expression.PreIncrementAssign);
                    break;
                case SyntaxKind.UnaryMinusExpression:
                    result = scope.IsFirstKind ? ExpressionBuilder.BuildUnary(scope, node, target, Expression.NegateChecked) : ExpressionBuilder.BuildUnary(scope, node, target, Expression.Negate);
                    break;
                case SyntaxKind.UnaryPlusExpression:
                    result = ExpressionBuilder.BuildUnary(scope, node, target, Expression.UnaryPlus);
                    break;
                case SyntaxKind.PostDecrementExpression:
                    result = ExpressionBuilder.BuildUnary(scope, node, target, Expression.PostDecrementAssign);
                    break;
                case SyntaxKind.PostIncrementExpression:
                    result = ExpressionBuilder.BuildUnary(scope, node, target, Expression.PostIncrementAssign);
                    break;
                case SyntaxKind.SimpleMemberAccessExpression:
                    {
                        // A constant whose value is a Type, but whose static type is not Type,
                        // comes from a type keyword or from type resolution. The member is then
                        // looked up as static on that type, with no instance. A typeof result has
                        // static type Type and is accessed as an ordinary object.
                        if (target is ConstantExpression && (target as ConstantExpression).Value is Type && (target as ConstantExpression).Type != typeof (Type))
                        {
                            result = ExpressionBuilder.BuildMemberAccess(scope, node.Body, ((ConstantExpression) target).Value as Type, null, false);
                        }
                        else
                        {
                            result = ExpressionBuilder.BuildMemberAccess(scope, node.Body, target.Type, target, false);

                            // For ?. on a Nullable<T> whose member was not found, the lookup is
                            // retried on T with the value converted. For example, x?.Days on a
                            // TimeSpan? reaches TimeSpan.Days.
                            if (result == null && node.Token.Kind == SyntaxKind.ConditionalMemberAccessExpression && target.Type.IsGenericType && target.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                            {
                                Type underlyingType = target.Type.GetGenericArguments()[0];
                                result = ExpressionBuilder.BuildMemberAccess(scope, node.Body, underlyingType, Expression.Convert(target, underlyingType), false);
                            }
                        }
                    }

                    break;
                case SyntaxKind.MethodAccessExpression:
                    {
                        if (target is ConstantExpression && (target as ConstantExpression).Value is Type && (target as ConstantExpression).Type != typeof (Type))
                        {
                            // Same static-versus-instance split as member access: a Type constant
                            // from a keyword or from resolution calls a static method with no
                            // instance.
                            result = ExpressionBuilder.BuildMethodCall(scope, node, ((ConstantExpression) target).Value as Type, null, null);
                        }
                        else
                        {
                            result = ExpressionBuilder.BuildMethodCall(scope, node, target.Type, target, null);
                        }
                    }

                    break;
                case SyntaxKind.MethodGenericAccessExpression:
                    {
                        ConstantExpression constantTarget = target as ConstantExpression;
                        // The generic arguments are resolved from the children before the call is
                        // built, then passed to BuildMethodCall along with the same
                        // static-or-instance target choice.
                        var genericArguments = node.Children.Select(argumentNode => ExpressionBuilder.ResolveTypeForExpression(scope, argumentNode, false)).ToList();

                        if (constantTarget != null && constantTarget.Value is Type && constantTarget.Type != typeof (Type))
                        {
                            result = ExpressionBuilder.BuildMethodCall(scope, node, ((ConstantExpression) target).Value as Type, null, genericArguments);
                        }
                        else
                        {
                            result = ExpressionBuilder.BuildMethodCall(scope, node, target.Type, target, genericArguments);
                        }
                    }

                    break;
                case SyntaxKind.IndexAccessExpression:
                    {
                        // Arrays go through BuildArrayAccess; all other types go through
                        // BuildIndex, which handles indexers.
                        if (target.Type.IsArray)
                        {
                            result = ExpressionBuilder.BuildArrayAccess(scope, node, target);
                        }
                        else
                        {
                            result = ExpressionBuilder.BuildIndex(scope, node, target);
                        }
                    }

                    break;
                case SyntaxKind.MethodVariableOrStaticMemberAccessExpression:
                    result = ExpressionBuilder.BuildMethodCall(scope, node, null, null, null);
                    break;
                case SyntaxKind.ConditionalMemberAccessExpression:
                    {
                        // For a standalone ?. node, the null test is built on the target. The node
                        // is rewritten to a simple member access and rebuilt, and the access is
                        // boxed to object so it shares a type with the null constant. The result
                        // is therefore always object-typed.
                        BinaryExpression nullCheck = Expression.Equal(target, Expression.Constant(null));

                        node.Kind = SyntaxKind.SimpleMemberAccessExpression;
                        Expression memberAccess = ExpressionBuilder.BuildExpression(scope, node, target, addToScope);
                        memberAccess = Expression.Convert(memberAccess, typeof(object));

                        result = Expression.Condition(nullCheck, Expression.Constant(null), memberAccess);
                    }

                    break;
                case SyntaxKind.ConditionalIndexAccessExpression:
                    {
                        // ?[] follows the same pattern: the index access is boxed to object and
                        // replaced by null when the target is null.
                        BinaryExpression nullCheck = Expression.Equal(target, Expression.Constant(null));

                        node.Kind = SyntaxKind.IndexAccessExpression;
                        Expression indexAccess = ExpressionBuilder.BuildExpression(scope, node, target, addToScope);
                        indexAccess = Expression.Convert(indexAccess, typeof(object));

                        result = Expression.Condition(nullCheck, Expression.Constant(null), indexAccess);
                    }

                    break;
                case SyntaxKind.DelegateKeyword:
                case SyntaxKind.AnonymousBodyContainer:
                    {
                        // The statements of an anonymous block or delegate body run in a block
                        // scope. A void block is given a trailing null so it yields object, and
                        // the value is stored in a new variable of the current scope. The
                        // assignment is added to scope.Expressions immediately, so the block runs
                        // at this point among the enclosing statements, and the variable is
                        // returned in its place.
                        ExpressionScope blockScope = scope.CreateBlockScope();

                        foreach (SyntaxNode statement in node.Body.Children)
                        {
                            ExpressionBuilder.BuildExpression(blockScope, statement, null, true);
                        }

                        result = blockScope.CreateBody(true);

                        if (result.Type == typeof(void))
                        {
                            result = Expression.Block(result, Expression.Constant(null));
                        }

                        ParameterExpression resultVariable = scope.CreateVariable(result.Type);
                        BinaryExpression assignResult = Expression.Assign(resultVariable, result);
                        scope.Expressions.Add(assignResult);

                        result = resultVariable;
                    }

                    break;
                case SyntaxKind.ParameterExpression:
                case SyntaxKind.AnonymousBodyOrParameterExpression:
                    // A parameter-like node with exactly one body child is looked up under its
                    // child's name wrapped in braces, as {name}. Otherwise its own token is looked
                    // up.
                    if (node.Body != null && node.Body.Children.Count == 1)
                    {
                        result = scope.GetValueExpressionOrNull(scope, "{" + node.Body.Children[0].Token.Value + "}", false);
                    }
                    else
                    {
                        result = scope.GetValueExpressionOrNull(scope, node.Token.Value);
                    }

                    break;
                case SyntaxKind.DateTimeExpression:
                    // Date tokens are parsed with the invariant culture; a token that does not
                    // parse throws FormatException when the tree is built.
                    result = Expression.Constant(DateTime.Parse(node.Token.Value, CultureInfo.InvariantCulture));
                    break;
                case SyntaxKind.TimeExpression:
                    // A time token is prefixed with 00: before being parsed as
                    // hours:minutes:seconds. 12:30 thus becomes 00:12:30, twelve minutes and
                    // thirty seconds.
                    result = Expression.Constant(TimeSpan.Parse("00:" + node.Token.Value, CultureInfo.InvariantCulture));
                    break;
                case SyntaxKind.BreakAllKeyword:
                    {
                        // break all walks outward from the current scope, stopping at the root
                        // scope or at the first parent with no break label. It jumps to the last
                        // break label found, leaving every loop in that unbroken run at once.
                        LabelTarget breakTarget = scope.GetBreakLabel(null);
                        ExpressionScope currentScope = scope;

                        while (currentScope.parentScope != null && currentScope != currentScope.rootScope)
                        {
                            currentScope = currentScope.parentScope;

                            if (currentScope.breakLabel == null)
                            {
                                break;
                            }

                            breakTarget = currentScope.GetBreakLabel(null);
                        }

                        result = Expression.Break(breakTarget);
                    }

                    break;
                case SyntaxKind.BreakOuterKeyword:
                    {
                        // break outer walks outward the same way but stops at the first parent
                        // whose break label differs from the current one, so it leaves one more
                        // enclosing level. If no such parent is found, it behaves like a plain
                        // break.
                        LabelTarget breakTarget = scope.GetBreakLabel(null);
                        ExpressionScope currentScope = scope;

                        while (currentScope.parentScope != null && currentScope != currentScope.rootScope)
                        {
                            currentScope = currentScope.parentScope;

                            if (currentScope.breakLabel == null)
                            {
                                break;
                            }

                            if (currentScope.GetBreakLabel(null) != breakTarget)
                            {
                                breakTarget = currentScope.GetBreakLabel(null);
                                break;
                            }
                        }

                        result = Expression.Break(breakTarget);
                    }

                    break;
                case SyntaxKind.CheckedNullExpression:
                    {
                        // The body runs only when the statement's value is not null; otherwise
                        // Right runs, when present.
                        BinaryExpression notNullCheck = Expression.NotEqual(ExpressionBuilder.BuildExpression(scope, node.Statement, null, false), Expression.Constant(null));
                        Expression thenBody = ExpressionBuilder.BuildExpression(scope, node.Body, null, false);

                        if (node.Right != null)
                        {
                            Expression elseBody = ExpressionBuilder.BuildExpression(scope, node.Right, null, false);
                            result = Expression.IfThenElse(notNullCheck, thenBody, elseBody);
                        }
                        else
                        {
                            result = Expression.IfThen(notNullCheck, thenBody);
                        }
                    }

                    break;
                case SyntaxKind.AddMethodKeyword:
                    {
                        // Declares a named method. The return type is resolved from Left and
                        // wrapped in Nullable<T> when Left is marked nullable.
                        bool isExtension = false;
                        Type returnType = null;
                        bool isNullableReturn = node.Left.IsNullable;
                        returnType = ExpressionBuilder.ResolveTypeForExpression(scope, node.Left, true);

                        if (isNullableReturn)
                        {
                            returnType = typeof(Nullable<>).MakeGenericType(returnType);
                        }

                        bool isVoid = returnType == typeof (void);
                        string methodName = node.Right.Token.Value;
                        SyntaxNode parametersNode = node.Statement;
                        var parameterTypes = new List<Type>();
                        var parameterNodes = new List<SyntaxNode>();

                        // Parameters may arrive wrapped in a CommaContainer; either way, each
                        // parameter's type is resolved from its Left. A leading this marks an
                        // extension method, and its Body is then the actual parameter. A this in
                        // any later position is an error.
                        if (parametersNode.Children.Count > 0)
                        {
                            List<SyntaxNode> declaredParameters = parametersNode.Children[0].Kind == SyntaxKind.CommaContainer ? parametersNode.Children[0].Children : parametersNode.Children;

                            for (int index = 0; index < declaredParameters.Count; index++)
                            {
                                SyntaxNode parameterNode = declaredParameters[index];

                                if (parameterNode.Kind == SyntaxKind.ThisKeyword)
                                {
                                    if (index == 0)
                                    {
                                        isExtension = true;
                                        parameterNode = parameterNode.Body;
                                    }
                                    else
                                    {
                                        throw ExpressionErrors.Create("The keyword 'this' in a method must be the first parameter.", parameterNode);
                                    }
                                }

                                Type parameterType = ExpressionBuilder.ResolveTypeForExpression(scope, parameterNode.Left, true);
                                parameterTypes.Add(parameterType);
                                parameterNodes.Add(parameterNode);
                            }
                        }

                        // The statement's children are replaced with the flattened list, with each
                        // leading this node replaced by its parameter. BuildLambda then sees one
                        // node per parameter.
                        parametersNode.Children = parameterNodes;

                        Expression delegateVariable = null;

                        // The delegate type follows the Action and Func families. void without
                        // parameters gives Action; otherwise the return type is appended last and
                        // the generic name is built from the count. int F(string s, int n) thus
                        // gives Func`3, closed as Func<string, int, int>.
                        if (isVoid && parameterTypes.Count == 0)
                        {
                            delegateVariable = scope.CreateVariable(typeof (Action));
                        }
                        else
                        {
                            if (isVoid == false)
                            {
                                parameterTypes.Add(returnType);
                            }

                            string delegateName = (isVoid ? "Action`" : "Func`") + parameterTypes.Count;
                            Type delegateType;

                            scope.TryResolveType(delegateName, out delegateType);
                            delegateType = delegateType.MakeGenericType(parameterTypes.ToArray());
                            // The variable serves only to carry the delegate type into
                            // BuildLambda.
                            delegateVariable = scope.CreateVariable(delegateType);
                        }

                        try
                        {
                            // node.Kind is switched to DelegateKeyword while BuildLambda runs and
                            // is restored in the finally block, so the tree keeps AddMethodKeyword
                            // even when building throws.
                            node.Kind = SyntaxKind.DelegateKeyword;
                            result = ExpressionBuilder.BuildLambda(scope, delegateVariable.Type, node, LambdaKind.Lambda, isExtension);
                            var parameterInfos = new List<ZedParameterInfo>();

                            // Each parameter info pairs a resolved type with the name token of the
                            // matching node. The appended return type sits past
                            // parameterNodes.Count, so this loop never reads it.
                            for (int index = 0; index < parameterNodes.Count; index++)
                            {
                                var parameterType = parameterTypes[index];
                                string parameterName = parameterNodes[index].Token.Value;

                                parameterInfos.Add(new ZedParameterInfo(parameterType, parameterName));
                            }

                            // AddMethod registers the built lambda in the scope under methodName,
                            // with its return type, parameters and extension flag.
                            ScopeHelper.AddMethod(scope, result, isExtension, methodName, returnType, parameterInfos);
                        }
                        finally
                        {
                            node.Kind = SyntaxKind.AddMethodKeyword;
                        }
                    }

                    break;
                case SyntaxKind.ExclusiveOrAssignmentAlternativeExpression:
                    // The alternative XOR spellings are rewritten to the plain kinds and always
                    // build a bitwise exclusive or, even when UseCaretForExponent turns ^ into an
                    // exponent.
                    node.Kind = SyntaxKind.ExclusiveOrAssignmentExpression;
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.ExclusiveOrAssign);
                    break;
                case SyntaxKind.ExclusiveOrAlternativeExpression:
                    node.Kind = SyntaxKind.ExclusiveOrExpression;
                    result = ExpressionBuilder.ApplyOperator(scope, node, Expression.ExclusiveOr);
                    break;
                case SyntaxKind.ExponentAssignmentExpression:
                    // The exponent operators get their factory delegates from context, which holds
                    // the current scope and node.
                    result = ExpressionBuilder.ApplyOperator(scope, node, context.BuildPowerAssign);
                    break;
                case SyntaxKind.ExponentExpression:
                    result = ExpressionBuilder.ApplyOperator(scope, node, context.BuildPower);
                    break;
                case SyntaxKind.DisposeTypeOrBitwiseNotExpression:
                    node.Kind = SyntaxKind.BitwiseNotExpression;
                    result = ExpressionBuilder.BuildUnary(scope, node, target, Expression.Not);
                    break;
                case SyntaxKind.BinaryContainer:
                    {
                        // A BinaryContainer is built from a work list instead of plain recursion
                        // on operands. pendingNodes holds the operator nodes still to build.
                        // resolvedNodes maps each finished syntax node to a ResolvedExpression
                        // node wrapping its expression. linkedNodes records nodes whose operand
                        // link has already been expanded.
                        var pendingNodes = new List<PendingNode>();
                        var resolvedNodes = new Dictionary<SyntaxNode, SyntaxNode>();
                        var linkedNodes = new HashSet<SyntaxNode>();

                        // CollectNodeChain seeds the work list, starting from the container's
                        // inner operator node.
                        ExpressionBuilder.CollectNodeChain(pendingNodes, node.Inner);

                        while (pendingNodes.Count > 0)
                        {
                            // The last entry is processed first. When an entry carries a Link,
                            // that linked node is built instead of the entry's own node.
                            var lastIndex = pendingNodes.Count - 1;
                            PendingNode pending = pendingNodes[lastIndex];
                            SyntaxNode current = pending.Link ?? pending.Node;
                            Expression leftExpression;

                            // Each left operand is built once and cached, so revisiting the node
                            // after a link expansion reuses the cached expression.
                            if (!resolvedNodes.ContainsKey(current.Left))
                            {
                                leftExpression = ExpressionBuilder.BuildExpression(scope, current.Left, null, false);
                                resolvedNodes.Add(current.Left, new SyntaxNode(SyntaxKind.ResolvedExpression) {Expression = leftExpression});
                            }

                            // A node gets one chance to expand a link. If TryCreateOperandLink
                            // adds work, continue returns to the new end of the list, so that work
                            // finishes before this node is built.
                            if (!linkedNodes.Contains(current))
                            {
                                PendingNode link = null;

                                if (ExpressionBuilder.TryCreateOperandLink(pendingNodes, current, out link))
                                {
                                    linkedNodes.Add(current);
                                    ExpressionBuilder.CollectNodeChain(pendingNodes, link.Node);
                                    continue;
                                }
                            }

                            // The node is cloned and its operands are swapped for resolved nodes,
                            // leaving the parsed tree unchanged. Building the clone reaches the
                            // ResolvedExpression case for those operands and gets their cached
                            // expressions back.
                            SyntaxNode resolvedCopy = current.Clone();
                            resolvedCopy.Left = resolvedNodes[current.Left];

                            // The right operand is replaced only when it is already resolved;
                            // otherwise the clone builds it from syntax.
                            SyntaxNode resolvedRight;
                            if (resolvedNodes.TryGetValue(current.Right, out resolvedRight))
                            {
                                resolvedCopy.Right = resolvedRight;
                            }

                            Expression currentExpression = ExpressionBuilder.BuildExpression(scope, resolvedCopy, null, false);
                            // The finished node is cached, so a parent referring to it as an
                            // operand picks up this expression, and the node is then removed from
                            // the work list.
                            resolvedNodes.Add(current, new SyntaxNode(SyntaxKind.ResolvedExpression) {Expression = currentExpression});
                            pendingNodes.RemoveAt(lastIndex);
                        }

                        // The root operator is then built the same way from its cached operands.
                        // With nothing resolved, the inner node is built directly.
                        if (resolvedNodes.Count > 0)
                        {
                            SyntaxNode rootCopy = node.Inner.Clone();
                            rootCopy.Left = resolvedNodes[node.Inner.Left];

                            SyntaxNode resolvedRight;
                            if (resolvedNodes.TryGetValue(node.Inner.Right, out resolvedRight))
                            {
                                rootCopy.Right = resolvedRight;
                            }

                            result = ExpressionBuilder.BuildExpression(scope, rootCopy, null, false);
                        }
                        else
                        {
                            result = ExpressionBuilder.BuildExpression(scope, node.Inner, null, false);
                        }
                    }

                    break;
                case SyntaxKind.CommaContainer:
                    {
                        // A comma list such as int a = 1, b = 2 builds every item and returns them
                        // as one block whose value is the last item's.
                        var expressions = new List<Expression>();

                        for(int index = 0; index < node.Children.Count; index++)
                        {
                            var child = node.Children[index];
                            expressions.Add(ExpressionBuilder.BuildExpression(scope, child));

                            // When the first item declares a type, that type is kept in
                            // scope.scopeType. The Literal case then declares the untyped names
                            // after it with the same type, and the field is cleared once the list
                            // is done.
                            if (index == 0)
                            {
                                // Detect if the first part is a variable or constant declaration
                                if ((child.Kind == SyntaxKind.Literal && child.Left != null)
                                    || (child.Kind == SyntaxKind.BinaryContainer && child.Inner.Kind == SyntaxKind.SimpleAssignmentExpression && child.Inner.Left.Left != null)
                                   )
                                {
                                    scope.scopeType = expressions[0].Type;
                                }
                            }
                        }

                        scope.scopeType = null;
                        result = Expression.Block(expressions);
                    }

                    break;
                case SyntaxKind.RangeArrayExpression:
                    {
                        // In a..b, both bounds must be constants whose text parses as an int. The
                        // result is a block of int constants from start to end inclusive, counting
                        // down when start is greater, so 3..1 gives 3, 2, 1.
                        Expression start = ExpressionBuilder.BuildExpression(scope, node.Left, null, false);
                        Expression end = ExpressionBuilder.BuildExpression(scope, node.Right, null, false);

                        ConstantExpression startConstant = start as ConstantExpression;
                        ConstantExpression endConstant = end as ConstantExpression;

                        int startValue, endValue;

                        // The bounds are read through ToString and int.TryParse, so a bound such
                        // as 2.5, or a bound that is not a constant, is rejected with the format
                        // hint.
                        if (startConstant == null || endConstant == null || !int.TryParse(startConstant.Value.ToString(), out startValue) || !int.TryParse(endConstant.Value.ToString(), out endValue))
                        {
                            throw ExpressionErrors.Create("Oops! The range expression is invalid. Valid format: '1..100'", node);
                        }

                        var items = new List<Expression>();

                        if (startValue <= endValue)
                        {
                            for (int arrayIndex = startValue; arrayIndex <= endValue; arrayIndex++)
                            {
                                items.Add(Expression.Constant(arrayIndex));
                            }
                        }
                        else
                        {
                            for (int arrayIndex = startValue; arrayIndex >= endValue; arrayIndex--)
                            {
                                items.Add(Expression.Constant(arrayIndex));
                            }
                        }

                        // The block's type is int, the type of its last constant. The foreach case
                        // relies on this when it turns an all-constant block into a List<int>.
                        result = Expression.Block(items);
                    }

                    break;
                case SyntaxKind.BodyExpression:
                    {
                        // A braced statement body gets its own child scope. Each statement is
                        // built without addToScope and added explicitly, and CreateBody wraps them
                        // with the scope's variables.
                        ExpressionScope bodyScope = scope.CreateChildScope(false, false);

                        foreach (SyntaxNode statement in node.Body.Children)
                        {
                            bodyScope.Expressions.Add(ExpressionBuilder.BuildExpression(bodyScope, statement, null, false));
                        }

                        result = bodyScope.CreateBody();
                    }

                    break;
                case SyntaxKind.BodyContainer:
                case SyntaxKind.ExpressionContainer:
                    {
                        // With addToScope, the container's statements go straight into the
                        // caller's scope one by one, and isAdded stops the last one from being
                        // added again. Otherwise they form a block, or an empty expression when
                        // there are none.
                        var expressions = new List<Expression>();

                        foreach (SyntaxNode child in node.Children)
                        {
                            result = ExpressionBuilder.BuildExpression(scope, child, null, false);

                            if (addToScope)
                            {
                                scope.Expressions.Add(result);
                            }
                            else
                            {
                                expressions.Add(result);
                            }
                        }

                        if (addToScope)
                        {
                            isAdded = true;
                        }
                        else if (expressions.Count > 0)
                        {
                            result = Expression.Block(expressions);
                        }
                        else
                        {
                            result = Expression.Empty();
                        }
                    }

                    break;
                case SyntaxKind.Root:
                    // Top-level statements are added to the root scope in order. A statement that
                    // builds to null is an error here, unlike in nested positions. Root itself is
                    // excluded from the final add step.
                    foreach (SyntaxNode statement in node.Children)
                    {
                        result = ExpressionBuilder.BuildExpression(scope, statement, null, false);

                        if (result == null)
                        {
                            throw ExpressionErrors.Create("Oops! A null expression has been found. A not null statement was expected.", statement);
                        }

                        scope.Expressions.Add(result);
                    }

                    break;
                case SyntaxKind.GroupContainer:
                    // Every child of a group is built, but only the last child's expression is
                    // kept as the result.
                    foreach (SyntaxNode child in node.Children)
                    {
                        result = ExpressionBuilder.BuildExpression(scope, child, null, false);
                    }

                    break;
                case SyntaxKind.UnaryContainer:
                    // A UnaryContainer is a head expression with an access chain. Body is the
                    // head, Right holds member, method and index accesses applied in order, and
                    // Left holds further nodes applied to the finished chain. The head is first
                    // built as a value.
                    result = ExpressionBuilder.BuildExpression(scope, node.Body, null, false);

                    bool isMemberAccess = result != null && result.NodeType == ExpressionType.MemberAccess;
                    int skipCount = 0;
                    var conditionalNodes = new List<Tuple<SyntaxNode, Expression>>();

                    // A head that is not a value is resolved as a type name, which may consume
                    // several access parts as a qualified name. After the increment, skipCount is
                    // the index of the first access part still to apply, and the head becomes a
                    // Type constant used as a static target.
                    if (result == null)
                    {
                        result = Expression.Constant(ExpressionBuilder.ResolveRequiredType(scope, node, out skipCount));
                        skipCount++;
                    }
                    else if ((scope.globalScope.UseTypeBeforeDynamic && result.Type == typeof (ExpandoObject)) || result.NodeType == ExpressionType.Dynamic)
                    {
                        // With UseTypeBeforeDynamic on and an ExpandoObject head, or with any
                        // dynamic head, the same name is tried as a type. The type is used only if
                        // BindingHelper.IsExtendedStatic accepts it; any exception keeps the
                        // dynamic value.
                        try
                        {
                            int typeSkipCount = 0;
                            Type resolvedType = ExpressionBuilder.ResolveRequiredType(scope, node, out typeSkipCount);

                            if (BindingHelper.IsExtendedStatic(resolvedType, scope.globalScope.BindingFlags))
                            {
                                skipCount = typeSkipCount;
                                result = Expression.Constant(resolvedType);
                                skipCount++;
                            }
                        }
                        catch { }
                    }

                    if (node.Right != null)
                    {
                        // Each conditional access is recorded with the target it applies to, built
                        // as its plain kind, and then given back its own kind. The null checks
                        // wrap the finished chain afterwards, so a?.b.c skips the rest of the
                        // chain when a is null.
                        for (int index = skipCount; index < node.Right.Children.Count; index++)
                        {
                            SyntaxNode accessNode = node.Right.Children[index];
                            SyntaxKind? originalKind = null;

                            if (accessNode.Kind == SyntaxKind.ConditionalMemberAccessExpression)
                            {
                                conditionalNodes.Add(new Tuple<SyntaxNode, Expression>(accessNode, result));

                                originalKind = accessNode.Kind;
                                accessNode.Kind = SyntaxKind.SimpleMemberAccessExpression;
                            }
                            else if (accessNode.Kind == SyntaxKind.ConditionalMethodAccessExpression)
                            {
                                conditionalNodes.Add(new Tuple<SyntaxNode, Expression>(accessNode, result));

                                originalKind = accessNode.Kind;
                                accessNode.Kind = SyntaxKind.MethodAccessExpression;
                            }
                            else if (accessNode.Kind == SyntaxKind.ConditionalMethodGenericAccessExpression)
                            {
                                conditionalNodes.Add(new Tuple<SyntaxNode, Expression>(accessNode, result));

                                originalKind = accessNode.Kind;
                                accessNode.Kind = SyntaxKind.MethodGenericAccessExpression;
                            }
                            else if (accessNode.Kind == SyntaxKind.ConditionalIndexAccessExpression)
                            {
                                // For ?[], the null test on the target is built before the index
                                // access. If IsPrimitiveType accepts the element type, only the
                                // target is tested; otherwise a null element also takes the null
                                // branch through OrElse.
                                BinaryExpression targetNullCheck = Expression.Equal(result, Expression.Constant(null));

                                accessNode.Kind = SyntaxKind.IndexAccessExpression;
                                result = ExpressionBuilder.BuildExpression(scope, accessNode, result, false);
                                ExpressionErrors.EnsureNotNull(result, accessNode);
                                accessNode.Kind = SyntaxKind.ConditionalIndexAccessExpression;

                                if (TypeExtensions.IsPrimitiveType(result.Type))
                                {
                                    conditionalNodes.Add(new Tuple<SyntaxNode, Expression>(accessNode, targetNullCheck));
                                }
                                else
                                {
                                    BinaryExpression valueNullCheck = Expression.Equal(result, Expression.Constant(null));
                                    BinaryExpression combinedCheck = Expression.OrElse(targetNullCheck, valueNullCheck);

                                    conditionalNodes.Add(new Tuple<SyntaxNode, Expression>(accessNode, combinedCheck));
                                }

                                // The kind was already restored above, so the shared restore step
                                // below is skipped.
                                continue;
                            }

                            result = ExpressionBuilder.BuildExpression(scope, accessNode, result, false);

                            if (originalKind != null)
                            {
                                accessNode.Kind = (SyntaxKind) originalKind;
                            }
                        }
                    }

                    if (node.Left != null)
                    {
                        foreach(var suffixNode in node.Left.Children)
                        {
                            // Left nodes are applied to the result in order until an out token,
                            // which ends the list.
                            if (suffixNode.Token.Value == "out")
                            {
                                break;
                            }

                            result = ExpressionBuilder.BuildExpression(scope, suffixNode, result, false);
                        }
                    }

                    if (conditionalNodes.Count > 0)
                    {
                        // The recorded checks are applied last-recorded first, so each earlier
                        // check wraps the later ones and the first ?. in the chain is tested first
                        // at run time.
                        conditionalNodes.Reverse();

                        foreach(var conditional in conditionalNodes)
                        {
                            if (conditional.Item1.Kind == SyntaxKind.ConditionalMemberAccessExpression ||
                                conditional.Item1.Kind == SyntaxKind.ConditionalMethodAccessExpression ||
                                conditional.Item1.Kind == SyntaxKind.ConditionalMethodGenericAccessExpression)
                            {
                                Expression nullCheck = Expression.Equal(conditional.Item2, Expression.Constant(null));
                                Expression nullValue;

                                // A value-type result is lifted to Nullable<T> so the null branch
                                // has a matching type; for example, a?.Length becomes int?. A
                                // result that is already nullable, or of reference type, keeps its
                                // type.
                                if (result.Type.GetTypeInfo().IsValueType)
                                {
                                    if (!(TypeExtensions.HasGenericArguments(result.Type) && result.Type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                                    {
                                        Type nullableType = typeof(Nullable<>).MakeGenericType(result.Type);
                                        result = Expression.Convert(result, nullableType);
                                    
                                        nullValue = Expression.Constant(null, nullableType);
                                    }
                                    else
                                    {
                                        nullValue = Expression.Constant(null, result.Type);
                                    }
                                }
                                else
                                {
                                    nullValue = Expression.Constant(null, result.Type);
                                }

                                result = Expression.Condition(nullCheck, nullValue, result);
                            }
                            else if (conditional.Item1.Kind == SyntaxKind.ConditionalIndexAccessExpression)
                            {
                                Expression nullCheck = conditional.Item2;
                                Expression nullValue;

                                // The same lifting applies to ?[], with
                                // DefaultInstanceFactory.IsNullableType deciding whether the
                                // result type already accepts null.
                                if (!DefaultInstanceFactory.IsNullableType(result.Type))
                                {
                                    Type nullableType = typeof(Nullable<>).MakeGenericType(result.Type);
                                    result = Expression.Convert(result, nullableType);

                                    nullValue = Expression.Constant(null, nullableType);
                                }
                                else
                                {
                                    nullValue = Expression.Constant(null, result.Type);
                                }

                                result = Expression.Condition(nullCheck, nullValue, result);
                            }
                            else
                            {
                                // A recorded kind outside these cases raises an error.
                                throw ExpressionErrors.Create("Oops! We forgot to implement a method required by your scenario. Please report us the full stack trace: info@vendor.example", node);
                            }
                        }
                    }

                    // If the head was a member access and the chain produced null, the whole
                    // container is rebuilt once with isFunctionScope set, which makes the Literal
                    // case resolve bare names as Type constants. The flag is cleared afterwards.
                    if (result == null && isMemberAccess)
                    {
                        scope.isFunctionScope = true;
                        result = ExpressionBuilder.BuildExpression(scope, node, target, addToScope);
                        scope.isFunctionScope = false;
                    }

                    break;
                case SyntaxKind.ColonToken:
                    {
                        // A label declaration registers the label under its name with the scope.
                        // The label expression marks this position as the target for goto.
                        var labelName = node.Left.Token.Value;
                        result = Expression.Label(scope.DeclareLabel(labelName, node.Left));
                    }
                    break;
                case SyntaxKind.ResolvedExpression:
                    // ResolvedExpression nodes carry an expression that is already built. The
                    // BinaryContainer case uses them to feed cached operands into a rebuilt
                    // operator.
                    result = node.Expression;
                    break;
                default:
                    break;
            }

            // In the final step, the result is appended to the scope when the caller asked for it.
            // Root is excluded because its statements were added one by one, and cases that set
            // isAdded are excluded because they added their own statements.
            if (addToScope && node.Kind != SyntaxKind.Root && !isAdded)
            {
                scope.Expressions.Add(result);
            }

            break;
        }

        return result;
    }
}
