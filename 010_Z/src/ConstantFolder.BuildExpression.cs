/*
 * Translates a parsed syntax node, recursively with its subtree, into a System.Linq.Expressions
 * tree, branching on the node's Kind. Literals and type keywords become constants. Loops, try,
 * switch and using are assembled in child ExpressionScope objects whose Expressions lists gather
 * their statements. Operators go to helpers such as BuildNodeExpression and BuildOperand. The
 * scope carries shared state: Kind, ReturnType, IsCaptureScope and IsDeclarationScope are set
 * around recursive calls and reset after, and several branches rewrite Kind on the caller's node.
 * With addToScope set, the result is appended to scope.Expressions unless a branch already stored
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.Helper;
using Z.Expressions.Compiler.Shared;
using BindingFlags = System.Reflection.BindingFlags;

internal static partial class ConstantFolder
{
   #region Methods

   /// <summary>
   /// valueExpression is the receiver or operand that the member access, index access, cast and
   /// unary branches act on; other branches ignore it. The return value can be null: the default
   /// branch, a name lookup that finds nothing and a GroupContainer with no nodes all leave result
   /// unset, which is why the Root and UnaryContainer branches test for null.
   /// </summary>
   internal static Expression BuildExpression(ExpressionScope scope, SyntaxNode node, Expression? valueExpression = null, bool addToScope = false)
   {
      // Both locals are aliases, not copies. Reassigning node2.Kind in the branches below changes
      // the caller's node, and later builds of the same node see that change.
      var scopeValueExpression = scope;
      var node2 = node;
      // Set by the else and container branches that have already stored their statements in the
      // scope, so the check at the end does not append the result a second time.
      bool added = false;
      Expression? result = null;
      switch (node2.Kind)
      {
         case SyntaxKind.Literal:
            {
               // A literal with a type on its left, other than 'var', declares a new variable.
               // Without one, it uses the ReturnType from a declaration list, resolves as a type
               // while IsDeclarationScope is set, or otherwise is looked up as an existing value.
               if (node2.Left is not null && (node2.Left.Kind == SyntaxKind.UnaryContainer || node2.Left.Token.Value != "var"))
               {
                  // For 'int x' the left node names int, and CreateVariable declares x with that
                  // type in the current scope; the variable expression becomes the result.
                  var newType = ResolveTypeWithLeft(scope, node2.Left, true);
                  result = scopeValueExpression.CreateVariable(newType!, node2.Token.Value);
               }
               else if (scopeValueExpression.ReturnType is not null)
               {
                  result = scopeValueExpression.CreateVariable(scopeValueExpression.ReturnType, node2.Token.Value);
               }
               else if (scopeValueExpression.IsDeclarationScope)
               {
                  // The literal is read as a type name and wrapped in a constant.
                  // Expression.Constant(value) types the node by value.GetType(), the runtime type
                  // class rather than typeof(Type), so the member access branches treat this
                  // constant as a static receiver.
                  result = Expression.Constant(ResolveTypeWithLeft(scopeValueExpression, node2, true));
               }
               else
               {
                  // A name that is not found yields null here; the UnaryContainer branch then
                  // falls back to resolving the chain as a type name.
                  result = scopeValueExpression.GetValueExpressionOrNull(scopeValueExpression, node2.Token.Value, false);
               }
               
               break;
            }
         case SyntaxKind.Char:
            {
               // Only the first character of the token value is kept; an empty value would throw
               // IndexOutOfRangeException while building.
               result = Expression.Constant(node2.Token.Value[0]);
               break;
            }
         case SyntaxKind.String:
            {
               result = Expression.Constant(node2.Token.Value);
               break;
            }

         case SyntaxKind.Hexadecimal:
            {
               var handled = false;
               // An unsuffixed hex literal first tries the type chosen by
               // TopScope.DefaultNumberType. AllowHexSpecifier parses plain hex digits as a
               // two's-complement bit pattern, so 'FFFFFFFF' under Int parses to -1. The i >= 0
               // test rejects it, and the ladder below makes it the uint 4294967295.
               if (node2.Token.SuffixKind == SyntaxKind.None && scopeValueExpression.TopScope.DefaultNumberType != DefaultNumberType.Default)
               {
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Int && Int32.TryParse(node2.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int i) && i >= 0)
                  {
                     result = Expression.Constant(i);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.UInt && UInt32.TryParse(node2.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out UInt32 ui))
                  {
                     result = Expression.Constant(ui);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Long && Int64.TryParse(node2.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out Int64 l) && l >= 0)
                  {
                     result = Expression.Constant(l);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.ULong && UInt64.TryParse(node2.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong uint64))
                  {
                     result = Expression.Constant(uint64);
                     break;
                  }

                  handled = false;
               }

               // Every successful default-typed parse leaves the switch through its own break, so
               // reaching this point means none matched, and the suffix rules below decide the
               // type.
               if (handled)
               {
                  break;
               }

               // This follows the C# ladder: the first of int, uint, long and ulong that holds the
               // value wins, narrowed by the suffix. '80000000' fails int as negative and becomes
               // uint 2147483648. With suffix U only uint and ulong are tried, with L only long
               // and ulong, and with UL only ulong.
               if (node2.Token.SuffixKind == SyntaxKind.None && Int32.TryParse(node2.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int i3) && i3 >= 0)
               {
                  result = Expression.Constant(i3);
               } else if ((node2.Token.SuffixKind == SyntaxKind.None || node2.Token.SuffixKind == SyntaxKind.NumberU) && UInt32.TryParse(node2.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out UInt32 ui2))
               {
                  result = Expression.Constant(ui2);
               } else if ((node2.Token.SuffixKind == SyntaxKind.None || node2.Token.SuffixKind == SyntaxKind.NumberL) && Int64.TryParse(node2.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out Int64 l2) && l2 >= 0)
               {
                  result = Expression.Constant(l2);
               } else if ((node2.Token.SuffixKind == SyntaxKind.None || node2.Token.SuffixKind == SyntaxKind.NumberU || node2.Token.SuffixKind == SyntaxKind.NumberL || node2.Token.SuffixKind == SyntaxKind.NumberUL) && UInt64.TryParse(node2.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out UInt64 ui3))
               {
                  result = Expression.Constant(ui3);
               } else
               {
                  // Reached when the digits overflow ulong, or when the suffix allows none of the
                  // branches that could hold the value.
                  throw ErrorMessages.CreateError("Integral constant is too large", node);
               }

               break;
            }

         case SyntaxKind.Number:
            {
               var noKind = node2.Token.SuffixKind == SyntaxKind.None;
               // handled starts true only for an unsuffixed literal under a non-default
               // DefaultNumberType, and decimal integers may then also become float, double or
               // decimal. NumberStyles.None accepts digits only, with no sign, separator or
               // whitespace, so a leading minus is never part of these parses.
               var handled = noKind && scopeValueExpression.TopScope.DefaultNumberType != DefaultNumberType.Default;
               if (handled)
               {
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Int && Int32.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int i))
                  {
                     result = Expression.Constant(i);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.UInt && UInt32.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out UInt32 ui))
                  {
                     result = Expression.Constant(ui);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Long && Int64.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out Int64 l))
                  {
                     result = Expression.Constant(l);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.ULong && UInt64.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out UInt64 uint64))
                  {
                     result = Expression.Constant(uint64);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Float && float.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out float flt))
                  {
                     result = Expression.Constant(flt);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Double && double.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out double db))
                  {
                     result = Expression.Constant(db);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Decimal && decimal.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out decimal dec))
                  {
                     result = Expression.Constant(dec);
                     break;
                  }
                  
                  // The parse under the default type failed, for example 3000000000 under Int
                  // overflows Int32, so control falls through to the suffix ladder and that value
                  // ends up as uint.
                  handled = false;
               }
               
               if (handled)
               {
                  break;
               }

               // '3000000000' overflows int and becomes uint; '5000000000' overflows uint and
               // becomes long. Suffixes F, D and M skip the integer branches entirely, so the
               // digits 5 with F give the float 5 and with M the decimal 5.
               if (noKind && Int32.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int i2))
               {
                  result = Expression.Constant(i2);
               } else if ((noKind || node2.Token.SuffixKind == SyntaxKind.NumberU) && UInt32.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out UInt32 ui2))
               {
                  result = Expression.Constant(ui2);
               } else if ((noKind || node2.Token.SuffixKind == SyntaxKind.NumberL) && Int64.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out Int64 l2))
               {
                  result = Expression.Constant(l2);
               } else if ((noKind || node2.Token.SuffixKind == SyntaxKind.NumberU || node2.Token.SuffixKind == SyntaxKind.NumberL || node2.Token.SuffixKind == SyntaxKind.NumberUL) && UInt64.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out UInt64 ull))
               {
                  result = Expression.Constant(ull);
               } else if (node2.Token.SuffixKind == SyntaxKind.NumberF && Single.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out float flt2))
               {
                  result = Expression.Constant(flt2);
               } else if (node2.Token.SuffixKind == SyntaxKind.NumberD && Double.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out double db2))
               {
                  result = Expression.Constant(db2);
               } else if (node2.Token.SuffixKind == SyntaxKind.NumberM && Decimal.TryParse(node2.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out decimal dec2))
               {
                  result = Expression.Constant(dec2);
               } else
               {
                  // The same message is used when an F, D or M parse fails, not only for integer
                  // overflow.
                  throw ErrorMessages.CreateError("Integral constant is too large", node);
               }

               break;
            }

         case SyntaxKind.Real:
            {
               var noType = node2.Token.SuffixKind == SyntaxKind.None;
               // Reals accept a decimal point and an exponent but no sign. Only the Float, Double
               // and Decimal defaults apply here; under Int or Long the value falls through to the
               // ladder below and becomes double.
               var handled = noType && scopeValueExpression.TopScope.DefaultNumberType != DefaultNumberType.Default;
               
               if (handled)
               {
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Float && Single.TryParse(node2.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out float flt))
                  {
                     result = Expression.Constant(flt);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Double && Double.TryParse(node2.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out double db))
                  {
                     result = Expression.Constant(db);
                     break;
                  }
                  if (scopeValueExpression.TopScope.DefaultNumberType == DefaultNumberType.Decimal && Decimal.TryParse(node2.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal dec))
                  {
                     result = Expression.Constant(dec);
                     break;
                  }

                  handled = false;
               }

               if (handled)
               {
                  break;
               }

               // Unsuffixed reals are double, as in C#: '1.5e3' becomes 1500.0. F gives float and
               // M decimal; any other suffix, such as U, reaches the error.
               if (node2.Token.SuffixKind == SyntaxKind.NumberF && Single.TryParse(node2.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out float flt2))
               {
                  result = Expression.Constant(flt2);
               } else if ((noType || node2.Token.SuffixKind == SyntaxKind.NumberD) && Double.TryParse(node2.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out double db2))
               {
                  result = Expression.Constant(db2);
               } else if (node2.Token.SuffixKind == SyntaxKind.NumberM && Decimal.TryParse(node2.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal dec2))
               {
                  result = Expression.Constant(dec2);
               } else
               {
                  throw ErrorMessages.CreateError("Integral constant is too large", node);
               }

               break;
            }

         case SyntaxKind.FalseKeyword:
            {
               result = Expression.Constant(false);
               break;
            }

         case SyntaxKind.NullKeyword:
            {
               // Expression.Constant(null) is typed object. Typed nulls are created separately
               // where a branch needs one, as in the conditional-access wrapping near the end.
               result = Expression.Constant(null);
               break;
            }

         case SyntaxKind.TrueKeyword:
            {
               result = Expression.Constant(true);
               break;
            }

         case SyntaxKind.BoolKeyword:
            {
               // Type keywords become constants holding the Type. Because
               // Expression.Constant(value) types the node by value.GetType(), the node's Type is
               // the runtime type class, not typeof(Type). The member access branches use exactly
               // that difference to treat these constants as static receivers, unlike typeof(...).
               result = Expression.Constant(typeof(bool));
               break;
            }

         case SyntaxKind.ByteKeyword:
            {
               result = Expression.Constant(typeof(byte));
               break;
            }

         case SyntaxKind.CharKeyword:
            {
               result = Expression.Constant(typeof(char));
               break;
            }

         case SyntaxKind.DecimalKeyword:
            {
               result = Expression.Constant(typeof(decimal));
               break;
            }

         case SyntaxKind.DoubleKeyword:
            {
               result = Expression.Constant(typeof(double));
               break;
            }

         case SyntaxKind.FloatKeyword:
            {
               result = Expression.Constant(typeof(float));
               break;
            }

         case SyntaxKind.IntKeyword:
            {
               result = Expression.Constant(typeof(int));
               break;
            }

         case SyntaxKind.LongKeyword:
            {
               result = Expression.Constant(typeof(long));
               break;
            }

         case SyntaxKind.ObjectKeyword:
            {
               result = Expression.Constant(typeof(object));
               break;
            }

         case SyntaxKind.SByteKeyword:
            {
               result = Expression.Constant(typeof(sbyte));
               break;
            }

         case SyntaxKind.ShortKeyword:
            {
               result = Expression.Constant(typeof(short));
               break;
            }

         case SyntaxKind.StringKeyword:
            {
               result = Expression.Constant(typeof(string));
               break;
            }

         case SyntaxKind.UIntKeyword:
            {
               result = Expression.Constant(typeof(uint));
               break;
            }

         case SyntaxKind.ULongKeyword:
            {
               result = Expression.Constant(typeof(ulong));
               break;
            }

         case SyntaxKind.UShortKeyword:
            {
               result = Expression.Constant(typeof(ushort));
               break;
            }

         case SyntaxKind.VoidKeyword:
            {
               result = Expression.Constant(typeof(void));
               break;
            }

         case SyntaxKind.AsKeyword:
            {
               // The right node is the target type. BuildTypedOperation receives Expression.TypeAs
               // as the factory to apply to the operand side.
               var type = ResolveTypeWithLeft(scope, node2.Right!, false);
               result = BuildTypedOperation(scope, node2, type!, Expression.TypeAs);
               break;
            }

         case SyntaxKind.AwaitKeyword:
            {
               // The await is done synchronously by calling GetAwaiter() and then GetResult() on
               // the awaiter, both looked up by name on the static type. For a Task<int> the
               // result is typed int, and for a plain Task GetResult returns void. If either
               // method is missing, the null MethodInfo makes Expression.Call throw
               // ArgumentNullException.
               result = BuildExpression(scope, node2.Body!, null);
               ErrorMessages.RequireNonNullExpression(result, node2.Body!);
               var getAwaiter = result.Type.GetMethod("GetAwaiter");
               result = Expression.Call(result, getAwaiter!);
               var getResult = result.Type.GetMethod("GetResult");
               result = Expression.Call(result, getResult!);
               break;
            }

         case SyntaxKind.BreakKeyword:
            {
               // The label comes from GetBreakLabel(null) on the current scope, the same call the
               // loop and switch branches use for their exit labels.
               result = Expression.Break(scope.GetBreakLabel(null));
               break;
            }

         case SyntaxKind.CheckedKeyword:
            {
               if (node2.Arguments is not null)
               {
                  // The expression form changes the level of the current scope for one build and
                  // then restores the previous value, so operator branches built inside, such as
                  // checked(a * b), see the checked level. The block form instead compiles the
                  // body in a separate scope created with Level.Checked.
                  var overflow = scope.Kind;
                  scope.Kind = Level.Checked;
                  result = BuildExpression(scope, node2.Arguments);
                  scope.Kind = overflow;
               }
               else
               {
                  result = CompileExpression(scope.CreateScopeWithKind(Level.Checked), node2.Body!, null, true);
               }

               break;
            }

         case SyntaxKind.ConstKeyword:
            {
               // IsCaptureScope is on only while the declaration after const is built. The same
               // valueExpression and addToScope are passed through, so the flag is the only
               // difference from building the declaration alone.
               scope.IsCaptureScope = true;
               result = BuildExpression(scope, node2.Right!, valueExpression, addToScope);
               scope.IsCaptureScope = false;
               break;
            }

         case SyntaxKind.ContinueKeyword:
            {
               result = Expression.Continue(scope.GetContinueLabel(null));
               break;
            }

         case SyntaxKind.DefaultKeyword:
            {
               // default(T) resolves T from the argument node and yields Expression.Default, which
               // is null for reference types and zero for value types.
               result = Expression.Default(ResolveTypeWithLeft(scope, node2.Arguments!, false));
               break;
            }

         case SyntaxKind.DoKeyword:
            {
               // The body is built first into loopScope. When a continue created the continue
               // label, that label is placed after the body, so continue jumps to the condition
               // check. The condition is then built in the enclosing scope and appended as
               // IfThenElse(cond, Empty, Break), so the body always runs once before the first
               // test.
               var loopScope = scope.CreateChildScope(true, true);
               AddLoopGuard(scope, loopScope);

               BuildExpression(loopScope, node2.Body!, null, true);
               if (loopScope.IsContinueLabelCreated())
               {
                  loopScope.Expressions.Add(Expression.Label(loopScope.GetContinueLabel(null)));
               }

               var exprIfThenElse = Expression.IfThenElse(BuildExpression(scope, node2.Arguments!), Expression.Empty(), Expression.Break(loopScope.GetBreakLabel(null)));
               loopScope.Expressions.Add(exprIfThenElse);
               result = Expression.Loop(loopScope.CreateBody(false, null), loopScope.GetBreakLabel(null));
               break;
            }

         case SyntaxKind.ElseKeyword:
            {
               BuildExpression(scope, node2.Body!, null, true);
               added = true;
               break;
            }

         case SyntaxKind.ForKeyword:
            {
               // forScope owns the initializer's variables, so they are visible to the condition,
               // iterator and body. Nodes[0] and Nodes[1] are read without a count check, so the
               // header must have an initializer slot and a condition slot; a third node, when
               // present, is the iterator.
               var forScope = scope.CreateChildScope(false, false);
               var initializer = BuildExpression(forScope, node2.Arguments!.Nodes![0]);
               var loopScope = forScope.CreateChildScope(true, true);
               AddLoopGuard(scope, loopScope);

               var condition = BuildExpression(loopScope, node2.Arguments.Nodes[1]);
               var iterator = node2.Arguments.Nodes.Count == 3 ? BuildExpression(loopScope, node2.Arguments.Nodes[2]) : Expression.Empty();
               BuildExpression(loopScope, node2.Body!, null, true);
               // The continue label goes after the body and before the iterator, so continue still
               // runs i++ before the next condition test.
               if (loopScope.IsContinueLabelCreated())
               {
                  loopScope.Expressions.Add(Expression.Label(loopScope.GetContinueLabel(null)));
               }

               loopScope.Expressions.Add(iterator);
               var loopBody = loopScope.CreateBody(false, null);
               var breakExpr = Expression.Break(loopScope.GetBreakLabel(null));
               // A condition that builds to null gives a loop that runs until a break; otherwise
               // each pass is IfThenElse(condition, body, break).
               var loop = Expression.Loop(condition is not null ? Expression.IfThenElse(condition, loopBody, breakExpr) : loopBody, loopScope.GetBreakLabel(null));
               result = initializer is not null ? Expression.Block(initializer, loop) : loop;
               // The loop, with the initializer in front, is stored in forScope, and
               // forScope.CreateBody produces the final expression from it.
               forScope.Expressions.Add(result);
               result = forScope.CreateBody(false, null);
               break;
            }

         case SyntaxKind.ForEachKeyword:
            {
               var loopScope = scope.CreateChildScope(false, false);
               Expression? collectionExpression = null;
               var header = node2.Arguments!.Nodes![0].Root!;
               // A header such as 'var i in 1..3' builds a Block of three int constants. When
               // every element is constant, that Block becomes new List<int> { 1, 2, 3 } through
               // ListInit. The list's item type is the Block's type, which is the type of its last
               // element.
               if (header.Right is { Kind: SyntaxKind.RangeArrayExpression } syntaxNode)
               {
                  var expression = BuildExpression(loopScope, syntaxNode);
                  collectionExpression = expression;
                  if (expression is BlockExpression { Expressions: not null } blockExpression)
                  {
                     if (blockExpression.Expressions.All((Expression x) => x.NodeType == ExpressionType.Constant))
                     {
                        var expressions = blockExpression.Expressions;
                        var type = blockExpression.Type;
                        collectionExpression = Expression.ListInit(Expression.New(typeof(List<>).MakeGenericType(type).GetConstructor(Type.EmptyTypes)!), expressions);
                     }
                  }
               }
               else
               {
                  collectionExpression = BuildExpression(loopScope, header.Right!);
               }

               ErrorMessages.RequireNonNullExpression(collectionExpression, node2);

               // GetEnumerator is looked up on the static type. For int[] this finds
               // Array.GetEnumerator, which returns non-generic IEnumerator. Current is then
               // object, so a declared 'int x' gets an unboxing Convert below, while 'var x' is
               // typed object.
               var methodInfo = collectionExpression.Type.GetMethod("GetEnumerator");
               if (methodInfo == null)
               {
                  // Explicit implementation of IEnumerable<T>.
                  methodInfo = typeof(IEnumerable).GetMethod("GetEnumerator");
               }

               // An object-typed collection has no GetEnumerator of its own, so methodInfo is
               // already IEnumerable.GetEnumerator. The Convert gives Expression.Call an instance
               // of the declaring type.
               if (collectionExpression.Type == typeof(object))
               {
                  collectionExpression = Expression.Convert(collectionExpression, typeof(IEnumerable));
               }

               var methodCallExpressionGetEnumerator = Expression.Call(collectionExpression, methodInfo!);
               // The enumerator is stored once in a variable of loopScope; MoveNext and Current
               // are read from that variable on every pass.
               var variableEnumerator = loopScope.CreateVariable(methodCallExpressionGetEnumerator.Type);
               loopScope.Expressions.Add(Expression.Assign(variableEnumerator, methodCallExpressionGetEnumerator));

               // When GetEnumerator returns the interface IEnumerator<T>, Type.GetMethod does not
               // search inherited interfaces, so MoveNext is not found and is taken from
               // IEnumerator instead. Current is declared on IEnumerator<T> itself, so the
               // property lookup below returns the typed T property.
               var methodInfo2 = methodCallExpressionGetEnumerator.Type.GetMethod("MoveNext");
               if (methodInfo2 == null)
               {
                  // Explicit implementation of IEnumerator<T>.
                  if (typeof(IEnumerator).IsAssignableFrom(methodCallExpressionGetEnumerator.Type))
                  {
                     methodInfo2 = typeof(IEnumerator).GetMethod(nameof(IEnumerator.MoveNext));
                  }
               }

               var methodCallExpressionMoveNext = Expression.Call(variableEnumerator, methodInfo2!);
               var propertyCurrent = methodCallExpressionGetEnumerator.Type.GetProperty("Current");
               var propertyExpression = Expression.Property(variableEnumerator, propertyCurrent!);
               // header.Left is the loop variable's literal and header.Left.Left its declared
               // type; 'var' takes the type of Current.
               var type2 = header.Left!.Left!.Token.Value == "var" ? propertyExpression.Type : ResolveTypeWithLeft(loopScope, header.Left.Left, false);
               var variable = loopScope.CreateVariable(type2!, header.Left.Token.Value);
               // A separate child scope holds the body together with the break and continue
               // labels, and it is passed to AddLoopGuard as in the other loops.
               var innerScope = loopScope.CreateChildScope(true, true);
               AddLoopGuard(scope, innerScope);

               var expr3 = variable.Type == propertyExpression.Type ? Expression.Assign(variable, propertyExpression) : Expression.Assign(variable, Expression.Convert(propertyExpression, variable.Type));
               innerScope.Expressions.Add(expr3);
               BuildExpression(innerScope, node2.Body!, null, true);
               var bodyExpr = innerScope.CreateBody(false, null);
               var elseExpr = Expression.Break(innerScope.GetBreakLabel(null));
               var exprIfThenElse2 = Expression.IfThenElse(methodCallExpressionMoveNext, bodyExpr, elseExpr);
               // Expression.Loop places the continue label at the start of each pass, so continue
               // goes straight back to MoveNext. The break label ends the loop when MoveNext
               // returns false.
               result = innerScope.IsContinueLabelCreated()
                           ? Expression.Loop(exprIfThenElse2, innerScope.GetBreakLabel(null), innerScope.GetContinueLabel(null))
                           : Expression.Loop(exprIfThenElse2, innerScope.GetBreakLabel(null));
               loopScope.Expressions.Add(result);
               // loopScope.CreateBody yields the final expression from the enumerator assignment
               // followed by the loop.
               result = loopScope.CreateBody(false, null);
               break;
            }

         case SyntaxKind.GotoKeyword:
            {
               // goto jumps to the label found under that name; ColonToken nodes mark label
               // positions through scope.DeclareLabel.
               result = Expression.Goto(scope.GetNamedLabel(node2.Right!.Token.Value));
               break;
            }

         case SyntaxKind.IfKeyword:
            {
               var expr7 = BuildExpression(scope, node2.Arguments!);
               // A condition typed object, such as a dynamic or boxed value, is converted to bool.
               // Other non-bool types are passed on, and Expression.IfThen rejects them with
               // ArgumentException.
               if (expr7 is not null && expr7.Type == typeof(object))
               {
                  expr7 = Expression.Convert(expr7, typeof(bool));
               }

               // Each branch is built in its own child scope, so variables declared in one branch
               // are not visible in the other or after the if.
               var scope5 = scope.CreateChildScope(false, false);

               BuildExpression(scope5, node2.Body!, null, true);
               if (node2.Right is not null)
               {
                  var scope6 = scope.CreateChildScope(false, false);
                  BuildExpression(scope6, node2.Right, null, true);
                  result = Expression.IfThenElse(expr7!, scope5.CreateBody(false, null), scope6.CreateBody(false, null));
               }
               else
               {
                  result = Expression.IfThen(expr7!, scope5.CreateBody(false, null));
               }
               break;
            }
         case SyntaxKind.IsKeyword:
         case SyntaxKind.IsNotKeyword:
            {
               Type? type3 = null;
               // The right side is first tried as a type, and any exception is discarded. If it
               // resolves, 'x is T' becomes TypeIs and 'x is not T' wraps that in IsFalse.
               // Otherwise it is compared as a value, so 'x is null' becomes Equal and 'x is not
               // null' becomes NotEqual.
               try
               {
                  type3 = ResolveTypeWithLeft(scope, node2.Right!, false);
               } catch
               {
               }
               
               if (type3 is not null)
               {
                  result = node2.Kind switch
                  {
                                            SyntaxKind.IsNotKeyword => Expression.IsFalse(BuildTypedOperation(scope, node2, type3, Expression.TypeIs)),
                                            _ => BuildTypedOperation(scope, node2, type3, Expression.TypeIs),
                  };
               }
               else if (node2.Kind == SyntaxKind.IsNotKeyword)
                  result = BuildNodeExpression(scope, node2, Expression.NotEqual);
               else
                  result = BuildNodeExpression(scope, node2, Expression.Equal);

               break;
            }

         case SyntaxKind.NameofKeyword:
            {
               // Any argument count other than one is rejected.
               if (node2.Arguments!.Nodes!.Count == 0 || node2.Arguments.Nodes.Count > 1)
               {
                  throw ErrorMessages.CreateError("Oops! The 'nameof' keyword requires exactly one argument.", node2);
               }

               var node3 = node2.Arguments.Nodes[0];
               // A single name yields its own text: nameof(total) gives "total". For a dotted
               // chain, the body's name is replaced by the last segment's name when any segment is
               // not a generic type part, so nameof(order.Total) gives "Total".
               if (node3.Kind == SyntaxKind.Literal)
               {
                  result = Expression.Constant(node3.Token.Value);
               } else if (node3.Kind == SyntaxKind.UnaryContainer)
               {
                  var str = node3.Body!.Token.Value;
                  using (var enumerator4 = node3.Right!.Nodes!.GetEnumerator())
                  {
                     while (enumerator4.MoveNext())
                     {
                        if (enumerator4.Current.Kind != SyntaxKind.GenericTypeExpression)
                        {
                           str = node3.Right.Nodes.Last().Body!.Token.Value;
                        }
                     }
                  }

                  result = Expression.Constant(str);
               } else
               {
                  throw ErrorMessages.CreateError($"Oops! The 'nameof' keyword use un unsupported SyntaxKind: '{node3.Kind}'", node2);
               }

               break;
            }

         case SyntaxKind.NewKeyword:
            {
               result = BuildNewExpression(scope, node2);
               break;
            }

         case SyntaxKind.ReturnKeyword:
            {
               // GetReturnLabelForType supplies the label for the value's type. CoerceExpression
               // converts the value to that label's type, because Expression.Return requires the
               // value to be assignable to the label.
               if (node2.Body is not null)
               {
                  var unaryExpression = BuildExpression(scope, node2.Body);
                  ErrorMessages.RequireNonNullExpression(unaryExpression, node2.Body);

                  var target = scope.GetReturnLabelForType(unaryExpression.Type ?? typeof(object));
                  var localType = target.Type;
                  
                  unaryExpression = CoerceExpression(unaryExpression, localType);
                  result = Expression.Return(target, unaryExpression);
               }
               else
               {
                  // A bare return jumps to a label that carries no value.
                  result = Expression.Return(scope.GetOrCreateReturnLabel());
               }

               break;
            }

         case SyntaxKind.SizeOfKeyword:
            {
               var type5 = ResolveTypeWithLeft(scope, node2.Arguments!, false);
               // Each size is the C# sizeof value in bytes: bool and byte are 1, char is 2, and
               // decimal is 16. Every other type code, including String, DateTime and Object, is
               // rejected.
               switch (TypeHelper.GetTypeCode(type5))
               {
                  case TypeCode.Boolean:
                     {
                        result = Expression.Constant(1);
                        break;
                     }

                  case TypeCode.Char:
                     {
                        result = Expression.Constant(2);
                        break;
                     }

                  case TypeCode.SByte:
                     {
                        result = Expression.Constant(1);
                        break;
                     }

                  case TypeCode.Byte:
                     {
                        result = Expression.Constant(1);
                        break;
                     }

                  case TypeCode.Int16:
                     {
                        result = Expression.Constant(2);
                        break;
                     }

                  case TypeCode.UInt16:
                     {
                        result = Expression.Constant(2);
                        break;
                     }

                  case TypeCode.Int32:
                     {
                        result = Expression.Constant(4);
                        break;
                     }

                  case TypeCode.UInt32:
                     {
                        result = Expression.Constant(4);
                        break;
                     }

                  case TypeCode.Int64:
                     {
                        result = Expression.Constant(8);
                        break;
                     }

                  case TypeCode.UInt64:
                     {
                        result = Expression.Constant(8);
                        break;
                     }

                  case TypeCode.Single:
                     {
                        result = Expression.Constant(4);
                        break;
                     }

                  case TypeCode.Double:
                     {
                        result = Expression.Constant(8);
                        break;
                     }

                  case TypeCode.Decimal:
                     {
                        result = Expression.Constant(16);
                        break;
                     }

                  default:
                     {
                        throw ErrorMessages.CreateErrorWithContext("Cannot take the size of a variable of a managed type {0}", node2);
                     }
               }

               break;
            }
         case SyntaxKind.SwitchKeyword:
         {
               // innerScope supplies the break label that a break inside a case uses. The label is
               // marked right after the switch, so breaking out lands past it. Each case node's
               // Body is its statement, and each of its Nodes holds a test value in its Body. A
               // missing default leaves defaultBody null, which Expression.Switch accepts.
               var innerScope = scope.CreateChildScope(true, false);
               
               var switchValue = BuildExpression(innerScope, node2.Arguments!);
               Expression? defaultBody = null;

               var list = new List<SwitchCase>();
               using (var enumerator6 = node2.Nodes!.GetEnumerator())
               {
                  while (enumerator6.MoveNext())
                  {
                     var node4 = enumerator6.Current;
                     var expr13 = BuildExpression(innerScope, node4.Body!);

                     var valueExpr = node4.Nodes!.Select(x => BuildExpression(innerScope, x.Body!));
                     var @case = Expression.SwitchCase(expr13, valueExpr);
                     list.Add(@case);
                  }
               }

               if (node2.Right is not null)
               {
                  defaultBody = BuildExpression(innerScope, node2.Right);
               }

               var switchCases = list.ToArray();
               var switchExpression = Expression.Switch(switchValue, defaultBody, switchCases);
               var expr14 = Expression.Label(innerScope.GetBreakLabel(null));
               innerScope.Expressions.Add(switchExpression);
               innerScope.Expressions.Add(expr14);

               result = innerScope.CreateBody(false, null);
               break;
            }
         case SyntaxKind.ThrowKeyword:
            {
               // With an operand this throws that value. Without one it is a rethrow, which the
               // expression compiler accepts only inside a catch block.
               if (node2.Body is not null)
               {
                  var expression3 = BuildExpression(scope, node2.Body);
                  result = Expression.Throw(expression3);
               }
               else
               {
                  result = Expression.Rethrow();
               }

               break;
            }

         case SyntaxKind.TryKeyword:
            {
               var scope7 = scope.CreateChildScope(false, false);
               BuildExpression(scope7, node2.Body!, null, true);
               var body = scope7.CreateBody(false, null);
               var hasCatch = node2.Nodes is not null && node2.Nodes.Count != 0;
               var list3 = new List<CatchBlock>();
               if (hasCatch)
               {
                  using var enumerator7 = node2.Nodes!.GetEnumerator();
                  while (enumerator7.MoveNext())
                  {
                     var catchHandlerSyntaxNode = enumerator7.Current;
                     ParameterExpression? parameterExpression = null;
                     Type? type6 = null;
                     if (catchHandlerSyntaxNode.Arguments is not null)
                     {
                        var declarations = catchHandlerSyntaxNode.Arguments.Nodes!;
                        // There are three declaration shapes. 'catch (IOException e)' has a typed
                        // declaration and resolves its type from Left. 'catch (IOException)' is
                        // one bare node resolved as the type. Empty parentheses leave the type
                        // null, which catches Exception with no variable, and a null Arguments
                        // node also leaves it null.
                        if (declarations.Count > 0 && declarations[0].Left is not null)
                        {
                           type6 = ResolveTypeWithLeft(scope, declarations[0].Left!, false);
                        }
                        else if (declarations.Count == 1)
                        {
                           type6 = ResolveTypeWithLeft(scope, declarations[0], false);
                        }
                        else if (declarations.Count == 0)
                        {
                           type6 = null;
                        }
                        else
                        {
                           type6 = ResolveTypeWithLeft(scope, catchHandlerSyntaxNode.Arguments, false);
                        }
                     }
                     var catchScope = scope.CreateChildScope(false, false);
                     if (type6 is not null)
                     {
                        // The catch variable is created in catchScope, so its name is visible only
                        // inside that handler. Without a name, an unnamed parameter is still
                        // created for Expression.Catch.
                        var paramName = catchHandlerSyntaxNode.Arguments!.Nodes![0].Token?.Value;
                        if (!string.IsNullOrEmpty(paramName))
                        {
                           parameterExpression = catchScope.CreateInnerParameter(type6, paramName);
                        }
                        else
                        {
                           parameterExpression = catchScope.CreateInnerParameter(type6);
                        }
                     }

                     BuildExpression(catchScope, catchHandlerSyntaxNode.Body!, null, true);
                     // Handler bodies are given the try body's type, because Expression.TryCatch
                     // checks handler bodies against that type.
                     var body1 = catchScope.CreateBody(false, body.Type);
                     if (type6 is null)
                     {
                        list3.Add(Expression.Catch(typeof(Exception), body1));
                     }
                     else
                     {
                        list3.Add(Expression.Catch(parameterExpression!, body1));
                     }
                  }
               }

               var hasElseFinally = node2.Right is not null;

               Expression? fault = null;
               if (hasElseFinally)
               {
                  var elseScope = scope.CreateChildScope(false, false);
                  BuildExpression(elseScope, node2.Right!.Body!, null, true);
                  // Break, continue, return and goto all create GotoExpression nodes with NodeType
                  // Goto, so any of them as a direct statement of the finally block is rejected.
                  // Only the block's top-level statements are inspected.
                  if (elseScope.Expressions.Any(x => x.NodeType == ExpressionType.Goto))
                  {
                     throw ErrorMessages.CreateError("Control cannot leave the body of a finally clause", node2);
                  }

                  fault = elseScope.CreateBody(false, body.Type);
               }
               
               // With both catch and finally, or with neither, the last call is used. In the
               // neither case it receives a null finally and no handlers, which
               // Expression.TryCatchFinally rejects with ArgumentException.
               if (hasCatch && !hasElseFinally)
               {
                  result = Expression.TryCatch(body, list3.ToArray());
               } else if (!hasCatch && hasElseFinally)
               {
                  result = Expression.TryFinally(body, fault!);
               } else
               {
                  result = Expression.TryCatchFinally(body, fault!, list3.ToArray());
               }

               break;
            }
         case SyntaxKind.TypeOfKeyword:
            {
               var type7 = ResolveTypeWithLeft(scope, node2.Arguments!, true);
               // The constant is typed explicitly as Type, so typeof(X).Name reads a property of
               // the Type object rather than a static member of X, unlike the keyword constants
               // above.
               result = Expression.Constant(type7, typeof(Type));
               break;
            }

         case SyntaxKind.DefinedKeyword:
            {
               try
               {
                  // defined(x) is true when x builds to a non-null expression that is not a null
                  // constant. A lookup that returns null gives false, and any exception during the
                  // build is swallowed and also gives false.
                  var expr16 = BuildExpression(scope, node2.Arguments!);
                  result = Expression.Constant(expr16 is not null && !(expr16 is ConstantExpression { Value: null }));
               } catch
               {
                  result = Expression.Constant(false);
               }
               break;
            }

         case SyntaxKind.UncheckedKeyword:
            {
               if (node2.Arguments is not null)
               {
                  var overflow = scope.Kind;
                  scope.Kind = Level.Unchecked;
                  result = BuildExpression(scope, node2.Arguments);
                  scope.Kind = overflow;
               }
               else
               {
                  result = CompileExpression(scope.CreateScopeWithKind(Level.Unchecked), node2.Body!, null, true);
               }

               break;
            }

         case SyntaxKind.UsingKeyword:
            {
               // For 'using (var r = Open())' the resource is an Assign node: the assignment runs
               // first, and the finally calls Dispose on its left side, r. For any other resource
               // expression, that expression itself is placed in the finally as the Dispose
               // target. Dispose is found by name on the static type, and Expression.Call throws
               // InvalidOperationException if the type has none.
               var scope8 = scope.CreateChildScope(false, false);
               var expr17 = BuildExpression(scope8, node2.Arguments!);
               var expression4 = BuildExpression(scope8, node2.Body!);
               ErrorMessages.RequireNonNullExpression(expr17, node2.Arguments!);

               if (expr17.NodeType == ExpressionType.Assign)
               {
                  var call = Expression.Call(((BinaryExpression)expr17).Left, "Dispose", Type.EmptyTypes, Array.Empty<Expression>());
                  var exprTryFinally = Expression.TryFinally(expression4, call);
                  scope8.Expressions.Add(Expression.Block(expr17, exprTryFinally));
               } else
               {
                  var call = Expression.Call(expr17, "Dispose", Type.EmptyTypes, Array.Empty<Expression>());
                  var exprTryFinally = Expression.TryFinally(expression4, call);
                  scope8.Expressions.Add(Expression.Block(exprTryFinally));
               }

               result = scope8.CreateBody(false, null);
               break;
            }

         case SyntaxKind.WhileKeyword:
            {
               var loopScope = scope.CreateChildScope(true, true);
               AddLoopGuard(scope, loopScope);
               var labelExpr = Expression.Break(loopScope.GetBreakLabel(null));
               // The condition is built in the enclosing scope, and each pass is
               // IfThenElse(condition, body, break). The loop's continue label sits at the top of
               // the pass, so continue re-tests the condition.
               var expr19 = BuildExpression(scope, node2.Arguments!);

               BuildExpression(loopScope, node2.Body!, null, true);
               var elsePartExpr = loopScope.CreateBody(false, null);
               var exprIfThenElse = Expression.IfThenElse(expr19, elsePartExpr, labelExpr);

               result = loopScope.IsContinueLabelCreated()
                           ? Expression.Loop(exprIfThenElse, loopScope.GetBreakLabel(null), loopScope.GetContinueLabel(null))
                           : Expression.Loop(exprIfThenElse, loopScope.GetBreakLabel(null));
               break;
            }

         case SyntaxKind.AddAssignmentExpression:
            {
               var expr20 = BuildExpression(scope, node2.Left!);
               var expr21 = BuildExpression(scope, node2.Right!);
               ErrorMessages.RequireNonNullExpression(expr20, node2.Left!);

               // For a string target, a constant right side becomes its text at build time, so s
               // += 5 appends "5". The compound assignment then uses ConcatMethod as its operator
               // method, and other types use AddAssignChecked under a checked level.
               if (expr20.Type == typeof(string))
               {
                  if (expr21 is ConstantExpression)
                  {
                     expr21 = Expression.Constant((expr21 as ConstantExpression)!.Value!.ToString());
                  }

                  ErrorMessages.RequireNonNullExpression(expr21, node2.Right!);
                  result = Expression.AddAssign(expr20, expr21, ConcatMethod);
               } else if (expr20.Type.Name == "RuntimeEventInfo")
               {
                  throw ErrorMessages.CreateError("Oops! something is not yet supported." + "Contact our support team for more information or if you believe it's an error on our part: info@vendor.example", node2.Left!);
               } else
               {
                  result = BuildNodeExpression(scope, node2, scope.IsChecked ? Expression.AddAssignChecked : Expression.AddAssign);
               }

               break;
            }

         case SyntaxKind.AndAssignmentExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.AndAssign);
               break;
            }

         case SyntaxKind.DivideAssignmentExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.DivideAssign);
               break;
            }

         case SyntaxKind.ExclusiveOrAssignmentExpression:
            {
               // With UseCaretForExponent, a ^= b is rebuilt as exponent assignment. The node
               // keeps the new Kind. The recursive call passes addToScope false because the end of
               // this call stores the result.
               if (scope.TopScope.UseCaretForExponent)
               {
                  node2.Kind = SyntaxKind.ExponentAssignmentExpression;
                  result = BuildExpression(scope, node2, valueExpression, false);
               } else
               {
                  result = BuildNodeExpression(scope, node2, Expression.ExclusiveOrAssign);
               }

               break;
            }

         case SyntaxKind.LeftShiftAssignmentExpression:
            {
               // Shift operators and their compound forms go through BuildFoldedOperation, not
               // BuildNodeExpression, with the matching Expression factory.
               result = BuildFoldedOperation(scope, node2, Expression.LeftShiftAssign);
               break;
            }

         case SyntaxKind.ModuloAssignmentExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.ModuloAssign);
               break;
            }

         case SyntaxKind.MultiplyAssignmentExpression:
            {
               result = BuildNodeExpression(scope, node2, scope.IsChecked ? Expression.MultiplyAssignChecked : Expression.MultiplyAssign);
               break;
            }

         case SyntaxKind.OrAssignmentExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.OrAssign);
               break;
            }

         case SyntaxKind.RightShiftAssignmentExpression:
            {
               result = BuildFoldedOperation(scope, node2, Expression.RightShiftAssign);
               break;
            }

         case SyntaxKind.SimpleAssignmentExpression:
            {
               result = BuildAssignmentExpression(scope, node2);
               break;
            }
         case SyntaxKind.SubtractAssignmentExpression:
            {
               result = BuildNodeExpression(scope, node2, scope.IsChecked ? Expression.SubtractAssignChecked : Expression.SubtractAssign);

               break;
            }
         case SyntaxKind.CoalesceExpression:
            {
               // Both operands are built first, and the test is left != null. For a Nullable<T>
               // left, the true branch reads .Value, so int? a ?? 0 becomes Condition(a != null,
               // a.Value, 0) typed int. A right side of another type is converted to the left's
               // unwrapped type.
               var expr23 = BuildExpression(scope, node2.Left!);
               var expr24 = BuildExpression(scope, node2.Right!);
               ErrorMessages.RequireNonNullExpression(expr23, node2.Left!);
               ErrorMessages.RequireNonNullExpression(expr24, node2.Right!);

               var left = Expression.NotEqual(expr23, Expression.Constant(null));
               if (TypeHelper.IsGenericType(expr23.Type) && expr23.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
               {
                  var property = expr23.Type.GetProperty("Value");
                  expr23 = Expression.Property(expr23, property!);
               }

               if (expr23.Type != expr24.Type)
               {
                  expr24 = Expression.Convert(expr24, expr23.Type);
               }

               result = Expression.Condition(left, expr23, expr24);
               break;
            }
         case SyntaxKind.ConditionalExpression:
            {
               var expr25 = BuildExpression(scope, node2.Left!);
               var expr26 = BuildExpression(scope, node2.Right!.Left!);
               var expr27 = BuildExpression(scope, node2.Right.Right!);
               ErrorMessages.RequireNonNullExpression(expr25, node2.Left!);
               ErrorMessages.RequireNonNullExpression(expr26, node2.Right.Left!);
               ErrorMessages.RequireNonNullExpression(expr27, node2.Right.Right!);
               // When the branch types differ, GetCommonNumericType picks a target, and each
               // branch not already of that type is converted. A throw branch whose type differs
               // is instead rebuilt as a Throw typed like the other branch, and a branch facing a
               // throw is left without a Convert.
               if (expr26.Type != expr27.Type)
               {
                  var type8 = GetCommonNumericType(expr26.Type, expr27.Type);
                  if (expr26.Type != type8)
                  {
                     if (node2.Right.Left!.Kind == SyntaxKind.ThrowKeyword)
                     {
                        expr26 = Expression.Throw(((UnaryExpression)expr26).Operand, expr27.Type);
                     } else if (node2.Right.Right!.Kind != SyntaxKind.ThrowKeyword)
                     {
                        expr26 = Expression.Convert(expr26, type8);
                     }
                  }

                  if (expr27.Type != type8)
                  {
                     if (node2.Right.Right!.Kind == SyntaxKind.ThrowKeyword)
                     {
                        expr27 = Expression.Throw(((UnaryExpression)expr27).Operand, expr26.Type);
                     } else if (node2.Right.Left!.Kind != SyntaxKind.ThrowKeyword)
                     {
                        expr27 = Expression.Convert(expr27, type8);
                     }
                  }
               }
               // A non-bool test, such as an object-typed value, is converted to bool. Convert
               // unboxes a boxed bool and fails at run time for any other value.
               if (expr25.Type != typeof(bool))
               {
                  expr25 = Expression.Convert(expr25, typeof(bool));
               }

               result = Expression.Condition(expr25, expr26, expr27);
               break;
            }
         // These operators hand the node and an Expression factory to BuildNodeExpression. OrElse
         // and AndAlso keep short-circuit evaluation of the right operand.
         case SyntaxKind.LogicalOrExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.OrElse);
               break;
            }
         case SyntaxKind.LogicalAndExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.AndAlso);
               break;
            }
         case SyntaxKind.BitwiseOrExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.Or);
               break;
            }
         case SyntaxKind.ExclusiveOrExpression:
            {
               // With UseCaretForExponent, a ^ b is rebuilt as ExponentExpression, and the node
               // keeps the new Kind.
               if (scope.TopScope.UseCaretForExponent)
               {
                  node2.Kind = SyntaxKind.ExponentExpression;
                  result = BuildExpression(scope, node2, valueExpression, addToScope);
               } else
               {
                  result = BuildNodeExpression(scope, node2, Expression.ExclusiveOr);
               }

               break;
            }

         case SyntaxKind.BitwiseAndExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.And);
               break;
            }

         case SyntaxKind.EqualsExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.Equal);
               break;
            }

         case SyntaxKind.NotEqualsExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.NotEqual);
               break;
            }

         case SyntaxKind.LessThanExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.LessThan);
               break;
            }

         case SyntaxKind.LessThanOrEqualExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.LessThanOrEqual);
               break;
            }

         case SyntaxKind.GreaterThanExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.GreaterThan);
               break;
            }

         case SyntaxKind.GreaterThanOrEqualExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.GreaterThanOrEqual);
               break;
            }

         case SyntaxKind.LeftShiftExpression:
            {
               result = BuildFoldedOperation(scope, node2, Expression.LeftShift);
               break;
            }

         case SyntaxKind.RightShiftExpression:
            {
               result = BuildFoldedOperation(scope, node2, Expression.RightShift);
               break;
            }
         case SyntaxKind.AddExpression:
            {
               var left2 = BuildExpression(scope, node2.Left!);
               var right = BuildExpression(scope, node2.Right!);
               ErrorMessages.RequireNonNullExpression(left2, node2.Left!);
               ErrorMessages.RequireNonNullExpression(right, node2.Right!);

               // With AllowAddSubtractOperatorToCollection, a left side implementing
               // ICollection<T> turns + into a call through BuildCollectionAddRemove. The false
               // argument selects adding; the subtract branch passes true for removing.
               if (scope.TopScope.AllowAddSubtractOperatorToCollection && left2.Type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ICollection<>)).Count() > 0)
               {
                  result = BuildCollectionAddRemove(left2, right, node2, false);
               } else if (left2.Type == typeof(string) || right.Type == typeof(string))
               {
                  var fromExpr = left2 as ConstantExpression;
                  var toExpr = right as ConstantExpression;
                  // Two constant operands are folded at build time unless DisableConstantFolding
                  // is set. Folding requires both values to be non-null, or one null and the other
                  // typed string. null + "x" returns the "x" constant itself, while "a" + 1 is
                  // computed by EvaluateBinary.
                  if (fromExpr is not null && toExpr is not null && scope.TopScope.DisableConstantFolding == false)
                  {
                     var canFold = (fromExpr.Value != null && toExpr.Value != null)
                                   || (fromExpr.Value == null && toExpr.Type == typeof(string))
                                   || (toExpr.Value == null && fromExpr.Type == typeof(string));
                     if (canFold)
                     {
                        if (fromExpr.Value == null)
                        {
                           result = right;
                        }
                        else if (toExpr.Value == null)
                        {
                           result = left2;
                        }
                        else
                        {
                           result = EvaluateBinary(scope, node2, fromExpr, toExpr);
                        }

                        break;
                     }
                  }

                  // Char constants become one-character string constants, so 'a' + s concatenates
                  // "a". A char plus a char never reaches this branch, since neither side is
                  // string, and is added numerically below.
                  if (fromExpr is not null)
                  {
                     if (fromExpr.Type == typeof(char))
                     {
                        left2 = Expression.Constant(InternalPublicMethod.ToStringSafe(fromExpr.Value));
                     }
                  }
                  
                  if (toExpr is not null)
                  {
                     if (toExpr.Type == typeof(char))
                     {
                        right = Expression.Constant(InternalPublicMethod.ToStringSafe(toExpr.Value));
                     }
                  }
                  
                  // Remaining non-string operands are boxed to object and passed through
                  // ToStringSafe, so 1 + s calls ConcatMethod on the text of 1 and s.
                  if (left2.Type != typeof(string))
                  {
                     left2 = Expression.Call(InternalPublicMethod.ToStringSafeMethod, Expression.Convert(left2!, typeof(object)));
                  }
                  
                  if (right.Type != typeof(string))
                  {
                     right = Expression.Call(InternalPublicMethod.ToStringSafeMethod, Expression.Convert(right!, typeof(object)));
                  }

                  result = Expression.Call(ConcatMethod, left2, right);
               } else
               {
                  // Addition that involves no string and no collection uses AddChecked under a
                  // checked level.
                  result = BuildBinaryExpression(scope, node2, left2, right, scope.IsChecked ? Expression.AddChecked : Expression.Add);
               }

               break;
            }

         case SyntaxKind.SubtractExpression:
            {
               var expr29 = BuildExpression(scope, node2.Left!);
               var expr30 = BuildExpression(scope, node2.Right!);
               ErrorMessages.RequireNonNullExpression(expr29, node2.Left!);
               ErrorMessages.RequireNonNullExpression(expr30, node2.Right!);
               if (scope.TopScope.AllowAddSubtractOperatorToCollection && expr29.Type.GetInterfaces().Where((Type x) => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ICollection<>)).Count() > 0)
               {
                  result = BuildCollectionAddRemove(expr29, expr30, node2, true);
               } else
               {
                  result = BuildNodeExpression(scope, node2, scope.IsChecked ? Expression.SubtractChecked : Expression.Subtract);
               }

               break;
            }

         case SyntaxKind.MultiplyExpression:
            {
               result = BuildNodeExpression(scope, node2, scope.IsChecked ? Expression.MultiplyChecked : Expression.Multiply);
               break;
            }

         case SyntaxKind.DivideExpression:
            {
               // Expression has no checked factory for division or modulo, so the checked level
               // does not change these operators.
               result = BuildNodeExpression(scope, node2, Expression.Divide);
               break;
            }

         case SyntaxKind.ModuloExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.Modulo);
               break;
            }

         case SyntaxKind.BitwiseNotExpression:
            {
               // Expression.Not is bitwise complement for integers and logical negation for bool,
               // so the same factory also serves the logical-not branch below.
               result = BuildOperand(scope, node2, valueExpression, Expression.Not);
               break;
            }

         case SyntaxKind.CastExpression:
            {
               var type9 = ResolveTypeWithLeft(scope, node2.Arguments!, true);
               if (type9 is null)
               {
                  throw ErrorMessages.CreateError("Oops! The type was not found.", node2);
               }

               // With dynamic resolution on, an object-typed operand cast to a type whose
               // TypeHelper.GetTypeCode is not Object is routed through the generic
               // DynamicCast<T>, found by reflection on ConstantFolder, instead of a plain
               // Convert.
               if (!scope.TopScope.DisableDynamicResolution && valueExpression!.Type == typeof(object) && TypeHelper.GetTypeCode(type9) != TypeCode.Object)
               {
                  var expr31 = typeof(ConstantFolder).GetMethod("DynamicCast", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.MakeGenericMethod(type9);
                  result = Expression.Call(expr31, valueExpression);
                  break;
               }

               // (string)'a' is special-cased into the constant "a", since Expression.Convert has
               // no char-to-string conversion. Otherwise the operand is converted when the types
               // differ, and a constant is wrapped in Convert even when its type already matches.
               if (valueExpression is ConstantExpression expr32)
               {
                  if (expr32!.Type == typeof(char) && type9 == typeof(string))
                  {
                     valueExpression = Expression.Constant(new string((char)expr32.Value!, 1));
                  }
               }

               var expr33 = valueExpression!.Type != type9 || valueExpression is ConstantExpression ? Expression.Convert(valueExpression!, type9) : valueExpression;
               result = expr33;
               break;
            }

         case SyntaxKind.LogicalNotExpression:
            {
               result = BuildOperand(scope, node2, valueExpression, Expression.Not);
               break;
            }

         case SyntaxKind.PreDecrementExpression:

            {
               // Increment and decrement use the assign forms, which need an assignable operand
               // such as a variable, property or indexer.
               result = BuildOperand(scope, node2, valueExpression, Expression.PreDecrementAssign);
               break;
            }

         case SyntaxKind.PreIncrementExpression:
            {
               result = BuildOperand(scope, node2, valueExpression, Expression.PreIncrementAssign);
               break;
            }

         case SyntaxKind.UnaryMinusExpression:
            {
               // Negation uses NegateChecked under a checked level, so negating int.MinValue then
               // throws OverflowException at run time.
               result = BuildOperand(scope, node2, valueExpression, scope.IsChecked ? Expression.NegateChecked : Expression.Negate);

               break;
            }

         case SyntaxKind.UnaryPlusExpression:
            {
               result = BuildOperand(scope, node2, valueExpression, Expression.UnaryPlus);
               break;
            }

         case SyntaxKind.PostDecrementExpression:

            {
               result = BuildOperand(scope, node2, valueExpression, Expression.PostDecrementAssign);
               break;
            }

         case SyntaxKind.PostIncrementExpression:

            {
               result = BuildOperand(scope, node2, valueExpression, Expression.PostIncrementAssign);
               break;
            }
         case SyntaxKind.SimpleMemberAccessExpression:
            {
               // A constant holding a Type whose node type is not typeof(Type), as made by the
               // type keywords and by type-name resolution, is a static receiver: members are
               // looked up on that Type with no instance. Any other value, typeof(...) constants
               // included, is an instance receiver.
               if (valueExpression is ConstantExpression expression5 && expression5.Value is Type && expression5.Type != typeof(Type))
               {
                  result = ResolveMemberExpression(scope, node2.Body!, (Type)expression5.Value, null, false);
               } else
               {
                  result = ResolveMemberExpression(scope, node2.Body!, valueExpression!.Type, valueExpression, false);
                  // For a conditional access on a Nullable<T> receiver, a member missing on
                  // Nullable<T> is tried again on T through a Convert that unwraps the value. For
                  // example, with DateTime? d, d?.Year resolves Year on DateTime.
                  if (result == null && node2.Token.Kind == SyntaxKind.ConditionalMemberAccessExpression && valueExpression!.Type.IsGenericType && valueExpression.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                  {
                     var type10 = valueExpression.Type.GetGenericArguments()[0];
                     result = ResolveMemberExpression(scope, node2.Body!, type10, Expression.Convert(valueExpression, type10), false);
                  }
               }

               break;
            }
         case SyntaxKind.MethodAccessExpression:
            {
               // Method calls follow the same static-versus-instance rule. The generic form below
               // first resolves each type argument node to a Type.
               if (valueExpression is ConstantExpression expression6 && expression6.Value is Type && expression6.Type != typeof(Type))
               {
                  result = CreateMemberAccess(scope, node2, (Type)expression6.Value, null, null);
               } else
               {
                  result = CreateMemberAccess(scope, node2, valueExpression!.Type, valueExpression, null);
               }

               break;
            }
         case SyntaxKind.MethodGenericAccessExpression:
            {
               var parameterTypeList = node2.Nodes!.Select(x => ResolveTypeWithLeft(scope, x, true)).ToList();
               if (valueExpression is ConstantExpression expression7 && expression7.Value is Type && expression7.Type != typeof(Type))
               {
                  result = CreateMemberAccess(scope, node2, (Type)expression7.Value, null, parameterTypeList);
               } else
               {
                  result = CreateMemberAccess(scope, node2, valueExpression!.Type, valueExpression, parameterTypeList);
               }

               break;
            }
         case SyntaxKind.IndexAccessExpression:
            {
               // Arrays go to CreateArrayAccess, and every other receiver type goes to
               // CreateIndexAccess.
               if (valueExpression!.Type.IsArray)
               {
                  result = CreateArrayAccess(scope, node2, valueExpression);
               } else
               {
                  result = CreateIndexAccess(scope, node2, valueExpression);
               }

               break;
            }
         case SyntaxKind.MethodVariableOrStaticMemberAccessExpression:
            {
               // An unqualified name or call has neither a type nor an instance, so
               // CreateMemberAccess resolves it from the scope alone.
               result = CreateMemberAccess(scope, node2, null, null, null);
               break;
            }
         case SyntaxKind.ConditionalMemberAccessExpression:
            {
               // For s?.Length the node is rewritten to a plain member access and built on the
               // same receiver, then boxed to object, giving Condition(s == null, null,
               // (object)s.Length). The result is object-typed, and the node keeps its rewritten
               // Kind.
               var left3 = Expression.Equal(valueExpression!, Expression.Constant(null));
               node2.Kind = SyntaxKind.SimpleMemberAccessExpression;

               var expr35 = BuildExpression(scope, node2, valueExpression, addToScope);
               expr35 = Expression.Convert(expr35, typeof(object));
               result = Expression.Condition(left3, Expression.Constant(null, typeof(object)), expr35);

               break;
            }
         case SyntaxKind.ConditionalIndexAccessExpression:
            {
               // The same shape as the member case above, for s?[0]; the node keeps
               // IndexAccessExpression as its Kind.
               var left4 = Expression.Equal(valueExpression!, Expression.Constant(null));
               node2.Kind = SyntaxKind.IndexAccessExpression;

               var expr37 = BuildExpression(scope, node2, valueExpression, addToScope);
               expr37 = Expression.Convert(expr37, typeof(object));
               result = Expression.Condition(left4, Expression.Constant(null, typeof(object)), expr37);
               break;
            }
         case SyntaxKind.DelegateKeyword:
         case SyntaxKind.AnonymousBodyContainer:
            {
               // Each statement of the body is built with addToScope true into a nested scope, and
               // CreateBody(true, null) turns them into one expression. A void body gets a
               // trailing null constant, so it yields an object-typed null.
               var scope14 = scope.CreateNestedScope();
               using (var enumerator8 = node2.Body!.Nodes!.GetEnumerator())
               {
                  while (enumerator8.MoveNext())
                  {
                     var node6 = enumerator8.Current;
                     BuildExpression(scope14, node6, null, true);
                  }
               }

               result = scope14.CreateBody(true, null);

               if (result is null)
               {
                  throw new Exception("Oops! The expression returned null when creating a body for a 'DelegateKeyword' or 'AnonymousBodyContainer'.");
               }

               if (result.Type == typeof(void))
               {
                  result = Expression.Block(result, Expression.Constant(null));
               }

               // A block result is assigned to a new variable, and that assignment is appended to
               // the outer scope's statements. The variable is returned, so the block is emitted
               // as an earlier statement of that scope and the variable carries its value.
               if (result.NodeType == ExpressionType.Block)
               {
                  var parameterExpr = scope.CreateVariable(result.Type);
                  var expr39 = Expression.Assign(parameterExpr, result);
                  scope.Expressions.Add(expr39);
                  result = parameterExpr;
               }

               break;
            }

         case SyntaxKind.ParameterExpression:
         case SyntaxKind.AnonymousBodyOrParameterExpression:
            {
               // With exactly one body node, the name looked up is that node's token wrapped in
               // braces, so x is looked up as "{x}". Otherwise the node's own token is the name.
               if (node2.Body is not null && node2.Body.Nodes!.Count == 1)
               {
                  result = scope.GetValueExpressionOrNull(scope, $"{{{node2.Body.Nodes[0].Token.Value}}}", false);
               }
               else
               {
                  result = scope.GetValueExpressionOrNull(scope, node2.Token.Value, false);
               }

               break;
            }
         case SyntaxKind.DateTimeExpression:
            {
               // The text is parsed with the invariant culture at build time, so a malformed value
               // throws FormatException while building, not while running.
               result = Expression.Constant(DateTime.Parse(node2.Token.Value, CultureInfo.InvariantCulture));
               break;
            }

         case SyntaxKind.TimeExpression:
            {
               // "00:" is put in front, so "30:15" is parsed as 00:30:15, thirty minutes and
               // fifteen seconds.
               result = Expression.Constant(TimeSpan.Parse("00:" + node2.Token.Value, CultureInfo.InvariantCulture));
               break;
            }

         case SyntaxKind.BreakAllKeyword:
            {
               var labelTarget = scope.GetBreakLabel(null);
               var expressionScope = scope;
               // This walks up through enclosing scopes that still have a BreakLabel, keeping
               // the last label found. The break therefore leaves the outermost consecutive loop
               // or switch, and the walk stops at the root.
               while (expressionScope.ParentScope is not null && expressionScope != expressionScope.RootScope)
               {
                  expressionScope = expressionScope.ParentScope;
                  if (expressionScope.BreakLabel == null)
                  {
                     break;
                  }

                  labelTarget = expressionScope.GetBreakLabel(null);
               }

               result = Expression.Break(labelTarget);
               break;
            }

         case SyntaxKind.BreakOuterKeyword:
            {
               // The walk stops at the first ancestor whose break label differs from the current
               // one, which is the next enclosing loop or switch, so this break leaves two levels.
               // An ancestor without a break label, or reaching the root, ends the walk with the
               // current label, which then acts like a plain break.
               var exprLabelTarget = scope.GetBreakLabel(null);

               var expressionScope = scope;
               while (expressionScope.ParentScope is not null && expressionScope != expressionScope.RootScope)
               {
                  expressionScope = expressionScope.ParentScope;
                  if (expressionScope.BreakLabel is null)
                  {
                     break;
                  }

                  if (expressionScope.GetBreakLabel(null) != exprLabelTarget)
                  {
                     exprLabelTarget = expressionScope.GetBreakLabel(null);
                     break;
                  }
               }

               result = Expression.Break(exprLabelTarget);
               break;
            }

         case SyntaxKind.CheckedNullExpression:
            {

               // The argument is tested against null. The body runs when the argument is non-null,
               // and an optional Right node supplies the alternative.
               var test = Expression.NotEqual(BuildExpression(scope, node2.Arguments!), Expression.Constant(null));
               var ifTrue = BuildExpression(scope, node2.Body!);
               if (node2.Right is not null)
               {
                  var ifFalse = BuildExpression(scope, node2.Right);
                  result = Expression.IfThenElse(test, ifTrue, ifFalse);
               }
               else
               {
                  result = Expression.IfThen(test, ifTrue);
               }
               break;
            }

         case SyntaxKind.AddMethodKeyword:
            {
               var hasThis = false;
               // The node declares a named method: Left is the return type, Right the name, and
               // Arguments the parameter list. A nullable marker on the return type wraps it in
               // Nullable<T>.
               var isNullable = node2.Left!.IsNullable;
               var kind = ResolveTypeWithLeft(scope, node2.Left, true)!;

               if (isNullable) // NOTE: Add 'Nullable' Support
               {
                  kind = typeof(Nullable<>).MakeGenericType(kind);
               }

               var isVoid = kind == typeof(void);
               var methodName = node2.Right!.Token.Value;

               // GetTypesFromParameters //////////////////////
               var typeArray = new List<Type>();
               var typeParameterList = new List<SyntaxNode>();
               if (node2.Arguments!.Nodes!.Count > 0)
               {
                  // Parameters arrive either as one CommaContainer or as separate nodes; both
                  // shapes are read from the same list.
                  var source = node2.Arguments.Nodes[0].Kind == SyntaxKind.CommaContainer ? node2.Arguments.Nodes[0].Nodes! : node2.Arguments.Nodes;
                  var optionalCounter = -1;
                  for (var i = 0; i < source.Count; i++)
                  {
                     var parameterNode = source[i];
                     // A 'this' parameter is allowed only in first place and marks the method for
                     // hasThis. Its inner Body is the actual parameter node.
                     if (parameterNode.Kind == SyntaxKind.ThisKeyword)
                     {
                        if (i == 0)
                        {
                           hasThis = true;
                           parameterNode = parameterNode.Body!;
                        }
                        else
                        {
                           throw ErrorMessages.CreateError("The keyword 'this' in a method must be the first parameter.", parameterNode);
                        }
                     }

                     if (parameterNode.Kind == SyntaxKind.BinaryContainer)
                     {
                        if (parameterNode.Root is not null && parameterNode.Root.Left is not null && parameterNode.Root.Kind == SyntaxKind.SimpleAssignmentExpression && parameterNode.Root.Left.Kind == SyntaxKind.Literal)
                        {
                           if (hasThis)
                           {
                              if (i == 0)
                              {
                                 throw new Exception("Oops! The parameter being extended (the first parameter of an extension method) cannot have a default value.");
                              }
                           }

                           // optionalCounter holds the index of the last optional parameter. Each
                           // optional parameter must directly follow the previous optional one,
                           // and after the loop the last optional must be the last parameter. (int
                           // a = 1, int b, int c = 2) fails at c because 0 + 1 != 2; (int a, int b
                           // = 1, int c) fails afterwards because 1 != 2.
                           if (optionalCounter != -1 && optionalCounter + 1 != i)
                           {
                              throw new Exception("Oops! A required parameter was found between two optional parameters. Optional parameters must appear after all required parameters.");
                           }

                           optionalCounter = i;

                           // For a parameter with a default, the type sits under the assignment's
                           // left literal. The whole BinaryContainer node is kept, so its name and
                           // default can be read later.
                           var parameterType = ResolveTypeWithLeft(scope, parameterNode.Root.Left.Left!, true);
                           typeArray.Add(parameterType!);
                           typeParameterList.Add(parameterNode);
                        }
                        else
                        {
                           throw ErrorMessages.CreateError($"Oops! Unsupported parameter in the method. CurrentNode.Kind = {parameterNode.Root!.Kind}.", parameterNode!);
                        }
                     }
                     else
                     {
                        var parameterType = ResolveTypeWithLeft(scope, parameterNode.Left!, true);
                        typeArray.Add(parameterType!);
                        typeParameterList.Add(parameterNode);
                     }
                  }

                  if (optionalCounter != -1 && optionalCounter != source.Count - 1)
                  {
                     throw new Exception("Oops! Optional parameters must appear after all required parameters.");
                  }
               }

               // The Arguments node is replaced by the normalized parameter nodes, with 'this'
               // unwrapped, so CreateDelegateLambda sees plain parameters. The change persists on
               // the node.
               node2.Arguments.Nodes = typeParameterList;

               Expression? delegateVariable = null;
               // The delegate type comes from the parameter and return types. 'void Log()' gives
               // Action. 'void Log(string s)' resolves "Action`1" through the scope and closes it
               // to Action<string>. 'int Add(int a, int b)' appends the return type last and gives
               // Func<int, int, int> from "Func`3".
               if (isVoid && typeArray.Count == 0)
               {
                  delegateVariable = scope.CreateVariable(typeof(Action));
               }
               else
               {
                  if (!isVoid)
                  {
                     typeArray.Add(kind);
                  }

                  var str1 = isVoid ? "Action`" : "Func`";
                  var counter = typeArray.Count;
                  var str2 = str1 + counter;
                  scope.TryResolveType(str2, out Type delegateType);
                  delegateType = delegateType.MakeGenericType(typeArray.ToArray());
                  delegateVariable = scope.CreateVariable(delegateType);
               }

               try
               {
                  // The node is temporarily presented as a DelegateKeyword, so
                  // CreateDelegateLambda builds it as a delegate body. The finally block restores
                  // AddMethodKeyword even if building or registration throws.
                  node2.Kind = SyntaxKind.DelegateKeyword;
                  result = (LambdaExpression)CreateDelegateLambda(scope, delegateVariable.Type, node2, Mode.LinqLambda, hasThis);
                  var node7 = typeParameterList;
                  
                  var parameters = new List<ZedParameterInfo>();

                  for (var index = 0; index < node7.Count; index++)
                  {
                     var type = typeArray[index];
                     // A parameter has a default when it has no token and is a BinaryContainer.
                     // Its name is then the assignment's left literal, and its default value is
                     // built from the assignment's right side.
                     var hasDefaultValue = node7[index].Token == null && node7[index].Kind == SyntaxKind.BinaryContainer;
                     var methodParameterName = hasDefaultValue
                                              ? node7[index].Root!.Left!.Token.Value
                                              : node7[index].Token.Value;
                     var methodParameterInfo = new ZedParameterInfo(type, methodParameterName);
                     if (hasDefaultValue)
                     {
                        methodParameterInfo.SetDefaultValue(BuildExpression(scope, node7[index].Root!.Right!));
                     }

                     parameters.Add(methodParameterInfo);
                  }

                  // The lambda, name, return type and parameter descriptions are passed to
                  // MethodRegistrar.RegisterMethodAlias. The lambda is also this node's result,
                  // which the end of the method appends when addToScope is set.
                  MethodRegistrar.RegisterMethodAlias(scope, result, hasThis, methodName, kind, parameters);
               }
               finally
               {
                  node2.Kind = SyntaxKind.AddMethodKeyword;
               }

               break;
            }

         case SyntaxKind.ExclusiveOrAssignmentAlternativeExpression:
            {
               // The alternative xor forms are rewritten to the plain xor kinds and built as XOR
               // directly, bypassing the UseCaretForExponent check, so they stay XOR even when ^
               // means exponent.
               node2.Kind = SyntaxKind.ExclusiveOrAssignmentExpression;
               result = BuildNodeExpression(scope, node2, Expression.ExclusiveOrAssign);
               break;
            }

         case SyntaxKind.ExclusiveOrAlternativeExpression:
            {
               node2.Kind = SyntaxKind.ExclusiveOrExpression;
               result = BuildNodeExpression(scope, node2, Expression.ExclusiveOr);
               break;
            }

         case SyntaxKind.ExponentAssignmentExpression:
            {
               // Expression.Power and PowerAssign are defined for double operands unless a type
               // supplies its own operator.
               result = BuildNodeExpression(scope, node2, Expression.PowerAssign);
               break;
            }

         case SyntaxKind.ExponentExpression:
            {
               result = BuildNodeExpression(scope, node2, Expression.Power);
               break;
            }

         case SyntaxKind.DisposeTypeOrBitwiseNotExpression:
            {
               // The kind is rewritten permanently, and the operand is complemented with
               // Expression.Not.
               node2.Kind = SyntaxKind.BitwiseNotExpression;
               result = BuildOperand(scope, node2, valueExpression, Expression.Not);
               break;
            }
         case SyntaxKind.BinaryContainer:
            {
               // An operator chain is built with an explicit work list instead of recursing on
               // each operator. list5 is a stack of frames from BuildChainLinks. dictionary maps
               // each node already built to a ResolvedExpression node carrying its expression.
               // hashSet records nodes whose chain has already been extended, so
               // TryCreateChainLink runs only once per node.
               var list5 = new List<BinaryFrame>();
               var dictionary = new Dictionary<SyntaxNode, SyntaxNode>();
               var hashSet = new HashSet<SyntaxNode>();
               BuildChainLinks(list5, node2.Root!);
               while (list5.Count > 0)
               {
                  var index = list5.Count - 1;
                  var entity = list5[index];

                  // The frame's node is its LeftNode, or its RightNode when there is none. Its
                  // left operand is built once and cached, so later steps reuse it without
                  // building it again.
                  var syntaxNode1 = entity.LeftNode ?? entity.RightNode;
                  var leftNode = syntaxNode1;

                  if (!dictionary.ContainsKey(leftNode!.Left!))
                  {
                     var valueExpr = BuildExpression(scope, leftNode.Left!);
                     dictionary.Add(leftNode.Left!, new SyntaxNode(SyntaxKind.ResolvedExpression) { CompiledExpression = valueExpr });
                  }

                  if (!hashSet.Contains(leftNode))
                  {
                     // If this node continues the chain, frames for its right side are pushed and
                     // handled first. This frame stays on the stack and is processed again once
                     // they are popped.
                     if (TryCreateChainLink(list5, leftNode, out var parentEntity))
                     {
                        hashSet.Add(leftNode);
                        BuildChainLinks(list5, parentEntity.RightNode);
                        continue;
                     }
                  }

                  // A clone whose children are the cached ResolvedExpression nodes is built. The
                  // ResolvedExpression branch returns cached expressions directly, so only this
                  // one operator is built. The result is cached under the original node, and the
                  // frame is popped.
                  var syntaxNode2 = leftNode.Clone();
                  syntaxNode2.Left = dictionary[leftNode.Left!];
                  if (dictionary.TryGetValue(leftNode.Right!, out var syntaxNode3))
                  {
                     syntaxNode2.Right = syntaxNode3;
                  }

                  var middleExpr = BuildExpression(scope, syntaxNode2);
                  dictionary.Add(leftNode, new SyntaxNode(SyntaxKind.ResolvedExpression) { CompiledExpression = middleExpr });
                  list5.RemoveAt(index);
               }
               // The root operator is built the same way at the end. An empty dictionary means no
               // frames were produced, and the root is then built directly.
               if (dictionary.Count > 0)
               {
                  var node9 = node2.Root!.Clone();
                  node9.Left = dictionary[node2.Root.Left!];
                  if (dictionary.TryGetValue(node2.Root.Right!, out var syntaxNode4))
                  {
                     node9.Right = syntaxNode4;
                  }

                  result = BuildExpression(scope, node9);
               }
               else
               {
                  result = BuildExpression(scope, node2.Root!);
               }

               break;
            }

         case SyntaxKind.CommaContainer:
            {
               var expressionList = new List<Expression>();
               for (var i = 0; i < node2.Nodes!.Count; i++)
               {
                  var syntaxNode5 = node2.Nodes[i];

                  if (syntaxNode5 is null)
                  {
                     throw new Exception("Invalid expression term ',' (this error is usually caused when a value is missed after a coma such as `MyMethodName(value1,)`.");
                  }

                  var expression9 = BuildExpression(scope, syntaxNode5);
                  expressionList.Add(expression9);

                  // In 'int a = 1, b = 2', the first declarator's type is stored in ReturnType,
                  // so that b, which has no type of its own, is declared as int. The value is
                  // reset after the list.
                  if (i == 0 && ((syntaxNode5.Kind == SyntaxKind.Literal && syntaxNode5.Left is not null) || (syntaxNode5.Kind == SyntaxKind.BinaryContainer && syntaxNode5.Root!.Kind == SyntaxKind.SimpleAssignmentExpression && syntaxNode5.Root.Left!.Left is not null)))
                  {
                     scope.ReturnType = expressionList[0].Type;
                  }
               }

               scope.ReturnType = null;
               // The list becomes a Block, whose type and value are those of its last declaration
               // or expression.
               result = Expression.Block(expressionList);
               break;
            }

         case SyntaxKind.RangeArrayExpression:
            {
               var expression10 = BuildExpression(scope, node2.Left!);
               var expression11 = BuildExpression(scope, node2.Right!);
               // Both ends must be constants whose text parses as int; anything else, such as a
               // variable bound, is rejected.
               if (expression10 is ConstantExpression constExpr1 && expression11 is ConstantExpression constExpr2 && int.TryParse(constExpr1.Value!.ToString(), out var length1) && int.TryParse(constExpr2.Value!.ToString(), out var length2))
               {
               } else
               {
                  throw ErrorMessages.CreateError("Oops! The range expression is invalid. Valid format: '1..100'", node2);
               }

               // Every integer between the ends is created as its own constant, ascending or
               // descending: 1..3 gives 1, 2, 3 and 5..3 gives 5, 4, 3. The Block's type is int,
               // and the foreach branch turns such a Block into a List<int>.
               var expressionList2 = new List<Expression>();
               if (length1 <= length2)
               {
                  for (var arrayIndex = length1; arrayIndex <= length2; arrayIndex++)
                  {
                     expressionList2.Add(Expression.Constant(arrayIndex));
                  }
               } else
               {
                  for (var arrayIndex = length1; arrayIndex >= length2; arrayIndex--)
                  {
                     expressionList2.Add(Expression.Constant(arrayIndex));
                  }
               }

               result = Expression.Block(expressionList2);
               break;

            }
         case SyntaxKind.BodyExpression:
            {
               // Statements are built into a child scope without addToScope and then added
               // explicitly, so each one appears exactly once before CreateBody forms the result.
               var scope13 = scope.CreateChildScope(false, false);
               using (var enumerator13 = node2.Body!.Nodes!.GetEnumerator())
               {
                  while (enumerator13.MoveNext())
                  {
                     var node10 = enumerator13.Current;
                     var expression12 = BuildExpression(scope13, node10);
                     scope13.Expressions.Add(expression12);
                  }
               }
               result = scope13.CreateBody(false, null);
               break;
            }
         case SyntaxKind.BodyContainer:
         case SyntaxKind.ExpressionContainer:
            {
               var list6 = new List<Expression>();
               using (var enumerator14 = node2.Nodes!.GetEnumerator())
               {
                  while (enumerator14.MoveNext())
                  {
                     var node11 = enumerator14.Current;
                     result = BuildExpression(scope, node11);
                     // With addToScope, the statements go straight into the scope, and added stops
                     // the end of the method from storing the last one again; result stays the
                     // last statement's expression. Otherwise they form a Block, or Empty when
                     // there are no nodes.
                     if (addToScope)
                     {
                        scope.Expressions.Add(result);
                     }
                     else
                     {
                        list6.Add(result);
                     }
                  }
               }

               if (addToScope)
               {
                  added = true;
                  break;
               }

               if (list6.Count > 0)
               {
                  result = Expression.Block(list6);
                  break;
               }

               result = Expression.Empty();
               break;
            }

         case SyntaxKind.Root:
            {
               using (var enumerator15 = node2.Nodes!.GetEnumerator())
               {
                  while (enumerator15.MoveNext())
                  {
                     var node12 = enumerator15.Current;
                     // Top-level statements are stored one by one, and a null statement is an
                     // error. The end of the method skips Root so nothing is stored twice, and
                     // result is left as the last statement's expression.
                     result = BuildExpression(scope, node12);
                     if (result is null)
                     {
                        throw ErrorMessages.CreateError("Oops! A null expression has been found. A not null statement was expected.", node12);
                     }

                     scope.Expressions.Add(result);
                  }
               }

               break;
            }

         case SyntaxKind.GroupContainer:
            {
               using var enumerator16 = node2.Nodes!.GetEnumerator();
               while (enumerator16.MoveNext())
               {
                  var node13 = enumerator16.Current;
                  // Only the last node's expression becomes the result; the expressions of earlier
                  // nodes are built but are not part of it.
                  result = BuildExpression(scope, node13);
               }

               break;
            }

         case SyntaxKind.UnaryContainer:
            {
               // This branch handles a member chain. Body is the head, Right holds the accessors
               // applied in order, and Left holds prefix nodes such as casts, applied last. flag
               // records that the head resolved to a member access, for the retry at the end.
               result = BuildExpression(scope, node2.Body!);

               var num = 0;
               var flag = result is not null && result.NodeType == ExpressionType.MemberAccess;
               List<Tuple<SyntaxNode, Expression>>? valueTuples = null;
               // A head that is not a value is resolved as a type name. ResolveTypeOrThrow sets
               // num to an index into Right.Nodes, and after the increment the accessor loop
               // resumes past the nodes consumed as part of the type name.
               if (result is null)
               {
                  result = Expression.Constant(ResolveTypeOrThrow(scope, node2, out num));
                  ++num;
               }
               else if (scope.TopScope.UseTypeBeforeDynamic && result.Type == typeof(ExpandoObject) || result.NodeType == ExpressionType.Dynamic)
               {
                  // By operator precedence the test reads as UseTypeBeforeDynamic with an
                  // ExpandoObject head, or any dynamic head. In either case a type of the same
                  // name is tried, and it replaces the value only if
                  // BindingFlagsHelper.IsResolvable accepts it. Failures leave the value in place.
                  try
                  {
                     var num1 = 0;
                     var enumType = ResolveTypeOrThrow(scope, node2, out num1);
                     if (BindingFlagsHelper.IsResolvable(enumType, scope.TopScope.BindingFlags))
                     {
                        num = num1;
                        result = Expression.Constant(enumType);
                        ++num;
                     }
                  }
                  catch
                  {
                  }
               }

               if (node2.Right is not null)
               {
                  // Each accessor receives the current result as its valueExpression and replaces
                  // it. For conditional kinds, the receiver is recorded in valueTuples with the
                  // node, and the kind is switched to its plain form for this build and restored
                  // afterwards.
                  for (var index = num; index < node2.Right.Nodes!.Count; ++index)
                  {
                     var node5 = node2.Right.Nodes[index];
                     SyntaxKind? nullable = null;
                     Expression? left7 = null;
                     switch (node5.Kind)
                     {
                        case SyntaxKind.ConditionalMemberAccessExpression:
                        {
                           (valueTuples ??= new List<Tuple<SyntaxNode, Expression>>()).Add(new Tuple<SyntaxNode, Expression>(node5, result));
                           nullable = node5.Kind;
                           node5.Kind = SyntaxKind.SimpleMemberAccessExpression;
                           break;
                        }
                        case SyntaxKind.ConditionalMethodAccessExpression:
                        {
                           (valueTuples ??= new List<Tuple<SyntaxNode, Expression>>()).Add(new Tuple<SyntaxNode, Expression>(node5, result));
                           nullable = node5.Kind;
                           // A conditional call on a Nullable<T> receiver is made on the unwrapped
                           // T, so d?.ToString("o") on a DateTime? calls DateTime.ToString.
                           if (result.Type.IsGenericType && result.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                           {
                              left7 = Expression.Convert(result, result.Type.GetGenericArguments()[0]);
                           }

                           node5.Kind = SyntaxKind.MethodAccessExpression;
                           break;
                        }
                        case SyntaxKind.ConditionalMethodGenericAccessExpression:
                        {
                           (valueTuples ??= new List<Tuple<SyntaxNode, Expression>>()).Add(new Tuple<SyntaxNode, Expression>(node5, result));
                           nullable = node5.Kind;
                           node5.Kind = SyntaxKind.MethodGenericAccessExpression;
                           break;
                        }
                        case SyntaxKind.ConditionalIndexAccessExpression:
                        {
                           // A conditional index is built in place. The test is receiver == null,
                           // widened with OrElse result == null when the result is not a value
                           // type. The pair goes into valueTuples as a prebuilt test, and continue
                           // skips the shared build below.
                           var left3 = Expression.Equal(result, Expression.Constant(null));
                           node5.Kind = SyntaxKind.IndexAccessExpression;
                           result = BuildExpression(scope, node5, result);
                           ErrorMessages.RequireNonNullExpression(result, node5);
                           node5.Kind = SyntaxKind.ConditionalIndexAccessExpression;
                           if (TypeHelper.IsValueType(result.Type))
                           {
                              (valueTuples ??= new List<Tuple<SyntaxNode, Expression>>()).Add(new Tuple<SyntaxNode, Expression>(node5, left3));
                              continue;
                           }

                           var left5 = Expression.Equal(result, Expression.Constant(null));
                           var left6 = Expression.OrElse(left3, left5);
                           (valueTuples ??= new List<Tuple<SyntaxNode, Expression>>()).Add(new Tuple<SyntaxNode, Expression>(node5, left6));
                           continue;
                        }
                     }

                     result = BuildExpression(scope, node5, left7 ?? result);
                     if (nullable.HasValue)
                     {
                        node5.Kind = nullable.Value;
                     }
                  }
               }

               // Prefix nodes are applied to the finished chain, each receiving the current result
               // as its operand, so (int)a.b casts a.b. The walk stops at an 'out' token.
               if (node2.Left is not null)
               {
                  using var enumerator2 = node2.Left.Nodes!.GetEnumerator();
                  while (enumerator2.MoveNext())
                  {
                     var current = enumerator2.Current;
                     if (current.Token.Value == "out")
                     {
                        break;
                     }

                     result = BuildExpression(scope, current, result);
                  }
               }

               if (valueTuples is not null && valueTuples.Count > 0)
               {
                  // The list is reversed so the last recorded access is wrapped first; the first
                  // receiver's test then ends up outermost and runs first. a?.b?.c becomes
                  // Condition(a == null, null, Condition(a.b == null, null, a.b.c)).
                  valueTuples.Reverse();

                  foreach (var valueTuple in valueTuples)
                  {
                     // Null instance

                     if (valueTuple.Item1.Kind == SyntaxKind.ConditionalMemberAccessExpression
                         || valueTuple.Item1.Kind == SyntaxKind.ConditionalMethodAccessExpression
                         || valueTuple.Item1.Kind == SyntaxKind.ConditionalMethodGenericAccessExpression)
                     {
                        var instanceIsNullTest = Expression.Equal(valueTuple.Item2, Expression.Constant(null));

                        ConstantExpression constExpr;
                        // The null branch needs the result's type. A class or interface result
                        // uses a typed null. A non-nullable value type is lifted to Nullable<T>
                        // first, so s?.Length is int?. An existing Nullable<T> stays as it is.
                        if (result.Type.GetTypeInfo().IsClass || result.Type.GetTypeInfo().IsInterface)
                        {
                           constExpr = Expression.Constant(null, result.Type);
                        }
                        else if (!TypeHelper.IsGenericType(result.Type) || result.Type.GetGenericTypeDefinition() != typeof(Nullable<>))
                        {
                           var type = typeof(Nullable<>).MakeGenericType(result.Type);
                           result = Expression.Convert(result, type);
                           constExpr = Expression.Constant(null, type);
                        }
                        else
                        {
                           constExpr = Expression.Constant(null, result.Type);
                        }

                        result = Expression.Condition(instanceIsNullTest, constExpr, result);
                     }
                     else if (valueTuple.Item1.Kind == SyntaxKind.ConditionalIndexAccessExpression)
                     {
                        // Here Item2 is the test built during the chain, not a receiver, so it is
                        // used as it is. The result is lifted to Nullable<T> when it is neither a
                        // reference type nor already nullable.
                        var instanceIsNullTest = valueTuple.Item2;
                        ConstantExpression constExpr;
                        if (!TypeExtensions.IsReferenceOrNullable(result.Type))
                        {
                           var type = typeof(Nullable<>).MakeGenericType(result.Type);
                           result = Expression.Convert(result, type);
                           constExpr = Expression.Constant(null, type);
                        }
                        else
                        {
                           constExpr = Expression.Constant(null, result.Type);
                        }

                        result = Expression.Condition(instanceIsNullTest, constExpr, result);
                     }
                     else
                     {
                        throw ErrorMessages.CreateError("Oops! We forgot to implement a method required by your scenario. Please report us the full stack trace: info@vendor.example", node2);
                     }
                  }
               }

               // The expression resolved to a member access, yet the chain produced nothing. The
               // node is rebuilt once with IsDeclarationScope set, so that literals resolve as types,
               // and the flag is then cleared.
               if (result is null && flag)
               {
                  scope.IsDeclarationScope = true;
                  result = BuildExpression(scope, node2, valueExpression, addToScope);
                  scope.IsDeclarationScope = false;
               }

               break;
            }

         case SyntaxKind.ColonToken:
            {
               // 'name:' declares the label through scope.DeclareLabel and marks its position with
               // Expression.Label; the goto branch jumps to it by name.
               result = Expression.Label(scope.DeclareLabel(node2.Left!.Token.Value, node2.Left));
               break;
            }

         case SyntaxKind.ResolvedExpression:
            {
               // Returns the expression cached by the BinaryContainer branch without building
               // anything.
               result = node2.CompiledExpression;
               break;
            }

         default:
            {
               // Kinds not listed above leave result null.
               break;
            }
      }

      // Root has already stored each statement, and added marks branches that stored their own, so
      // neither is appended again.
      if (addToScope && node2.Kind != SyntaxKind.Root && !added)
      {
         scope.Expressions.Add(result!);
      }

      return result!;
   }

   #endregion
}
