/*
 * Decides whether one overload candidate fits its argument expressions and helps the resolver rank
 * it. CheckApplicable works in three passes over the same ApplicableMember. First it scores the
 * normal and named parameters with a ValueType and a Power. Then it walks member.Parameters,
 * converting or compiling each argument and clearing IsApplicable on the first failure. Last, it
 * re-scores any argument that began as a SyntaxNode. DelegateCache holds static delegate slots and
 * matching instance methods that act as selectors and predicates over member caches, parameters
 * and generic arguments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

#pragma warning disable CS1591 // Missing XML comment
#pragma warning disable CS0168

internal partial class MemberResolver
{
    /// <summary>
    /// Decides whether member can take its arguments. Each argument expression is rewritten in
    /// place (compiled lambdas, nullable wraps, char-to-string, converts), and ValueType and Power
    /// are set for ranking. Returns member.IsApplicable; rewrites made before a rejection are kept.
    /// </summary>
    public static bool CheckApplicable(ApplicableMember member, bool allowConvertedByReference)
    {
        // First pass: ValueType comes from the normal value, or, for an argument expanded into a
        // params group, from its first element. Each normal parameter is assumed to carry one of
        // the two, since neither is null-checked.
        foreach (var applicableMethodParameter in member.NormalParameters)
        {
            // Example: for params int[] called with (1, 2), FormNormalValueExpression is null, so
            // ValueType is int from element 0 and Power ranks int[] against int.
            applicableMethodParameter.ValueType = applicableMethodParameter.FormNormalValueExpression != null ? applicableMethodParameter.FormNormalValueExpression.Type : applicableMethodParameter.FormExpandableValueExpressions[0].Type;
            applicableMethodParameter.Power = ComputeConversionRank(applicableMethodParameter.MethodParameter.ParameterType, applicableMethodParameter.ValueType);
        }

        // Named parameters are read without a null check, so each is assumed to hold a normal
        // value expression rather than an expanded group.
        foreach (var applicableMethodParameter in member.NamedParameters)
        {
            applicableMethodParameter.ValueType = applicableMethodParameter.FormNormalValueExpression.Type;
            applicableMethodParameter.Power = ComputeConversionRank(applicableMethodParameter.MethodParameter.ParameterType, applicableMethodParameter.FormNormalValueExpression.Type);
        }

        // Second pass. Only this loop rewrites arguments and can clear IsApplicable; the Power
        // values from the first pass stay unless a branch below recomputes them.
        foreach (var applicableMethodParameter in member.Parameters)
        {
            if (applicableMethodParameter.FormExpandableValueExpressions != null)
            {
                // For a params parameter of type T[] this is T, the type every expanded element is
                // checked against.
                var expandableElementType = applicableMethodParameter.MethodParameter.ParameterType.GetElementType();

                var i = 0;

                // An index-driven loop is used because elements are replaced in the array while it
                // is being walked.
                while (i < applicableMethodParameter.FormExpandableValueExpressions.Length)
                {
                    var valueExpression = applicableMethodParameter.FormExpandableValueExpressions[i];
                    var constantValueExpression = valueExpression as ConstantExpression;

                    // A null literal is left untouched and unchecked when the parameter's type
                    // code is Object; any other element goes through the checks below.
                    if (constantValueExpression == null
                        || constantValueExpression.Value != null
                        || TypeHelper.GetTypeCode(applicableMethodParameter.MethodParameter.ParameterType) != TypeCode.Object)
                    {
                        // With allowConvertedByReference set, an argument still held as an
                        // uncompiled SyntaxNode rejects the whole member. This break only leaves
                        // the element loop; the IsApplicable check after the loop then leaves the
                        // parameter loop.
                        if (allowConvertedByReference
                            && valueExpression.Type == typeof(SyntaxNode))
                        {
                            member.IsApplicable = false;
                            break;
                        }

                        // A SyntaxNode-typed constant holds a lambda that has not been compiled
                        // yet; it needs the target element type before it can become an
                        // expression.
                        if (valueExpression.Type == typeof(SyntaxNode))
                        {
                            var valueExpressionInnerParameterExpression = applicableMethodParameter.MethodParameter.ParameterType.GetElementType();
                            var syntaxConstantExpression = valueExpression as ConstantExpression;

                            // Expanded lambdas compile against the element type. This call has no
                            // try, so a compile failure propagates out of CheckApplicable.
                            var valueExpressionInner = ConstantFolder.CreateDelegateLambda(member.Scope, valueExpressionInnerParameterExpression, (SyntaxNode)syntaxConstantExpression.Value, Mode.Action, false);

                            // The compiled lambda replaces the SyntaxNode element in place, so
                            // later readers of the array see the typed expression.
                            applicableMethodParameter.FormExpandableValueExpressions[i] = valueExpressionInner;
                        }
                        else if (valueExpression.Type != expandableElementType)
                        {
                            // A char constant can fill a string element: 'x' is replaced by the
                            // constant "x".
                            if (expandableElementType == typeof(string)
                                && constantValueExpression != null
                                && constantValueExpression.Type == typeof(char))
                            {
                                applicableMethodParameter.FormExpandableValueExpressions[i] = Expression.Constant(constantValueExpression.Value.ToString());
                            }
                            else
                            {
                                // A rank of -1 means no conversion exists. Otherwise the element
                                // is accepted as it stands and no Convert node is added here.
                                member.IsApplicable = ExpressionHelpers.GetConversionRank(valueExpression.Type, expandableElementType) > -1;

                                if (!member.IsApplicable)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    i++;
                }

                // When every element passes, the next parameter is taken. An expanded parameter
                // therefore never reaches the normal-value checks below.
                if (member.IsApplicable)
                {
                    continue;
                }

                // An element failed and IsApplicable is already false. This break skips the
                // remaining parameters, but the re-scoring loops at the end still run.
                break;
            }

            // Normal (non-expanded) argument. The checks run in order, and each accepting branch
            // ends with continue so no later branch sees the argument.
            if (applicableMethodParameter.FormNormalValueExpression != null)
            {
                var constantValueExpression = applicableMethodParameter.FormNormalValueExpression as ConstantExpression;

                // A ref or out parameter needs an argument that is itself passed by reference.
                if (applicableMethodParameter.MethodParameter.ParameterType.IsByRef)
                {
                    if (!applicableMethodParameter.FormNormalParameterExpression!.IsByRef)
                    {
                        member.IsApplicable = false;
                        break;
                    }
                }

                // A constant cannot be passed by reference, so a by-ref parameter with a constant
                // argument rejects the member.
                if (applicableMethodParameter.MethodParameter.ParameterType.IsByRef)
                {
                    if (constantValueExpression != null)
                    {
                        member.IsApplicable = false;
                        break;
                    }
                }

                // As with params elements, a null literal for a parameter whose type code is
                // Object is accepted without any conversion.
                if (constantValueExpression == null
                    || constantValueExpression.Value != null
                    || TypeHelper.GetTypeCode(applicableMethodParameter.MethodParameter.ParameterType) != TypeCode.Object)
                {
                    if (applicableMethodParameter.FormNormalValueExpression.Type == typeof(SyntaxNode))
                    {
                        var methodParameterType = applicableMethodParameter.MethodParameter.ParameterType;
                        var valueExpression = applicableMethodParameter.FormNormalValueExpression as ConstantExpression;

                        // Under allowConvertedByReference an uncompiled lambda argument rejects
                        // the member outright instead of being compiled.
                        if (allowConvertedByReference)
                        {
                            member.IsApplicable = false;
                            break;
                        }

                        // For Expression<TDelegate> the lambda is compiled against TDelegate. For
                        // example, Expression<Func<int, bool>> compiles it as Func<int, bool>.
                        if (TypeHelper.IsGenericType(methodParameterType)
                            && methodParameterType.GetGenericTypeDefinition() == typeof(Expression<>))
                        {
                            // Unlike the params path above, a compile failure here is caught and
                            // only marks this member as not applicable.
                            try
                            {
                                var expressionFormated = ConstantFolder.CreateDelegateLambda(member.Scope, TypeHelper.GetGenericArguments(methodParameterType)[0], (SyntaxNode)valueExpression!.Value!, Mode.Action, false);
                                applicableMethodParameter.FormNormalValueExpression = expressionFormated;
                            }
                            catch (Exception ex)
                            {
                                member.IsApplicable = false;
                                break;
                            }
                        }
                        else
                        {
                            try
                            {
                                var expressionFormated = ConstantFolder.CreateDelegateLambda(member.Scope, methodParameterType, (SyntaxNode)valueExpression!.Value!, Mode.Action, false);
                                applicableMethodParameter.FormNormalValueExpression = expressionFormated;
                            }
                            catch (Exception ex)
                            {
                                member.IsApplicable = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A by-ref argument's type is turned into its by-ref form, so a ref int
                        // argument compares equal to an int& parameter in the checks below.
                        var valueType = applicableMethodParameter.FormNormalParameterExpression!.IsByRef ? applicableMethodParameter.FormNormalValueExpression.Type.MakeByRefType() : applicableMethodParameter.FormNormalValueExpression.Type;
                        var parameterType = applicableMethodParameter.MethodParameter.ParameterType;

                        // A generic parameter whose name starts with Expression` and whose first
                        // type argument equals the argument type is accepted unchanged.
                        if (TypeHelper.IsGenericType(applicableMethodParameter.MethodParameter.ParameterType)
                            && applicableMethodParameter.MethodParameter.ParameterType.Name.StartsWith("Expression`", StringComparison.CurrentCulture)
                            && TypeHelper.GetGenericArguments(parameterType)[0] == valueType)
                        {
                            continue;
                        }

                        // An interface parameter that the argument type widens to is accepted
                        // unchanged, keeping the Power from the first pass.
                        if (applicableMethodParameter.MethodParameter.ParameterType.IsInterface
                            && TypeHelper.GetWideningTypes(valueType).ToList().Contains(applicableMethodParameter.MethodParameter.ParameterType))
                        {
                            continue;
                        }

                        // A char constant aimed at an interface that string widens to is turned
                        // into a one-character string, then re-ranked against the parameter.
                        if (applicableMethodParameter.MethodParameter.ParameterType.IsInterface
                            && valueType == typeof(char)
                            && TypeHelper.GetWideningTypes(typeof(string)).ToList().Contains(applicableMethodParameter.MethodParameter.ParameterType)
                            && constantValueExpression != null
                            && constantValueExpression.Type == typeof(char))
                        {
                            applicableMethodParameter.FormNormalValueExpression = Expression.Constant(constantValueExpression.Value.ToString());
                            applicableMethodParameter.Power = ComputeConversionRank(applicableMethodParameter.MethodParameter.ParameterType, applicableMethodParameter.FormNormalValueExpression.Type);
                            continue;
                        }

                        // An exact type match needs no conversion.
                        if (valueType == parameterType)
                        {
                            continue;
                        }

                        Type? nullableMethodParameterType;
                        // A Nullable<U> parameter is taken as the target when any of these holds:
                        // the argument is U, a constant parses as U, the common numeric type of U
                        // and the argument is U, or unifying the two gives the nullable type
                        // itself. Example: int? with an int argument sets
                        // nullableMethodParameterType to int?.
                        if (applicableMethodParameter.MethodParameter.ParameterType.IsGenericType
                            && applicableMethodParameter.MethodParameter.ParameterType.GetGenericTypeDefinition() == typeof(Nullable<>)
                            && (applicableMethodParameter.MethodParameter.ParameterType.GetGenericArguments()[0] == valueType
                                || (constantValueExpression != null) && ConstantFolder.CanParseConstant(constantValueExpression, applicableMethodParameter.MethodParameter.ParameterType.GetGenericArguments()[0])
                                || ConstantFolder.GetCommonNumericType(applicableMethodParameter.MethodParameter.ParameterType.GetGenericArguments()[0], valueType) == applicableMethodParameter.MethodParameter.ParameterType.GetGenericArguments()[0]
                                || ConstantFolder.UnifyNullableType(applicableMethodParameter.MethodParameter.ParameterType, valueType) == applicableMethodParameter.MethodParameter.ParameterType))
                        {
                            nullableMethodParameterType = applicableMethodParameter.MethodParameter.ParameterType;
                        }
                        else
                        {
                            nullableMethodParameterType = null;
                        }

                        // The nullable target wins. Otherwise wide is the common numeric type of
                        // argument and parameter, and null means there is none.
                        var wide = nullableMethodParameterType ?? ConstantFolder.GetCommonNumericType(valueType, applicableMethodParameter.MethodParameter.ParameterType);

                        // Non-constant arguments count as parseable here; only a constant has to
                        // parse into the parameter type.
                        var hasMethodParameterType = constantValueExpression == null || ConstantFolder.CanParseConstant(constantValueExpression, applicableMethodParameter.MethodParameter.ParameterType);

                        // With no common type and an unparseable constant, nothing below could
                        // accept the argument.
                        if (wide == null
                            && !hasMethodParameterType)
                        {
                            member.IsApplicable = false;
                            break;
                        }

                        // When the common type is object, the cases are tried in order:
                        // assignable, null constant, dynamic expression, ExpandoObject,
                        // IDynamicMetaObjectProvider, then any object-typed value. Each accepting
                        // case wraps the argument in a Convert to the parameter type.
                        if (wide == typeof(object))
                        {
                            var constantValueExpressionInner = applicableMethodParameter.FormNormalValueExpression as ConstantExpression;

                            if (TypeHelper.IsAssignableFrom(applicableMethodParameter.MethodParameter.ParameterType, applicableMethodParameter.FormNormalValueExpression.Type))
                            {
                                applicableMethodParameter.FormNormalValueExpression = Expression.Convert(applicableMethodParameter.FormNormalValueExpression, applicableMethodParameter.MethodParameter.ParameterType);
                                continue;
                            }

                            // A null constant is converted to the parameter type, giving a typed
                            // null.
                            if (constantValueExpressionInner != null
                                && constantValueExpressionInner.Value == null
                                && TypeExtensions.IsReferenceOrNullable(wide))
                            {
                                applicableMethodParameter.FormNormalValueExpression = Expression.Convert(applicableMethodParameter.FormNormalValueExpression, applicableMethodParameter.MethodParameter.ParameterType);
                                continue;
                            }

                            // The result of a dynamic operation is typed object, so it is cast to
                            // the parameter type.
                            if (valueType == typeof(object)
                                && applicableMethodParameter.FormNormalValueExpression is DynamicExpression)
                            {
                                applicableMethodParameter.FormNormalValueExpression = Expression.Convert(applicableMethodParameter.FormNormalValueExpression, applicableMethodParameter.MethodParameter.ParameterType);
                                continue;
                            }

                            // Here the parameter type is ExpandoObject, so this Convert targets
                            // the same type as the other cases.
                            if (valueType == typeof(object)
                                && applicableMethodParameter.FormNormalValueExpression.Type == typeof(object)
                                && applicableMethodParameter.MethodParameter.ParameterType == typeof(ExpandoObject))
                            {
                                applicableMethodParameter.FormNormalValueExpression = Expression.Convert(applicableMethodParameter.FormNormalValueExpression, typeof(ExpandoObject));
                                continue;
                            }

                            if (valueType == typeof(object)
                                && applicableMethodParameter.FormNormalValueExpression.Type == typeof(object)
                                && typeof(IDynamicMetaObjectProvider).IsAssignableFrom(applicableMethodParameter.MethodParameter.ParameterType))
                            {
                                applicableMethodParameter.FormNormalValueExpression = Expression.Convert(applicableMethodParameter.FormNormalValueExpression, applicableMethodParameter.MethodParameter.ParameterType);
                                continue;
                            }

                            if (valueType == typeof(object)
                                && applicableMethodParameter.FormNormalValueExpression.Type == typeof(object))
                            {
                                applicableMethodParameter.FormNormalValueExpression = Expression.Convert(applicableMethodParameter.FormNormalValueExpression, applicableMethodParameter.MethodParameter.ParameterType);
                                // Any parameter type is accepted here through a run-time cast,
                                // which nothing checks at this point and which can fail when the
                                // call runs. The member is flagged IsDynamic, so the call is
                                // made at run time.
                                member.IsDynamic = true;
                                continue;
                            }

                            // Reached only when the common type is object but no case above
                            // accepted the argument.
                            member.IsApplicable = false;
                            break;
                        }

                        // A common type of string accepts only a char constant, rewritten as a
                        // one-character string; any other argument rejects the member.
                        if (wide == typeof(string))
                        {
                            if (constantValueExpression != null
                                && constantValueExpression.Type == typeof(char))
                            {
                                applicableMethodParameter.FormNormalValueExpression = Expression.Constant(constantValueExpression.Value.ToString());
                                applicableMethodParameter.Power = ComputeConversionRank(applicableMethodParameter.MethodParameter.ParameterType, applicableMethodParameter.FormNormalValueExpression.Type);
                                continue;
                            }

                            member.IsApplicable = false;
                            break;
                        }

                        // Nullable target chosen earlier: the argument is wrapped into Nullable<U>
                        // and re-ranked against it.
                        if (nullableMethodParameterType != null)
                        {
                            // Records that this argument was lifted to a nullable parameter.
                            applicableMethodParameter.IsNullableParameter = true;

                            // A constant already of type U is rebuilt as a constant typed
                            // Nullable<U>, so it stays a ConstantExpression. For example, 5
                            // becomes Constant(5, int?) instead of Convert(5, int?).
                            if (constantValueExpression != null
                                && constantValueExpression.Type == applicableMethodParameter.MethodParameter.ParameterType.GetGenericArguments()[0])
                            {
                                applicableMethodParameter.FormNormalValueExpression = Expression.Constant(constantValueExpression.Value, nullableMethodParameterType);
                                applicableMethodParameter.Power = ComputeConversionRank(applicableMethodParameter.MethodParameter.ParameterType, nullableMethodParameterType);
                            }
                            else
                            {
                                applicableMethodParameter.FormNormalValueExpression = Expression.Convert(applicableMethodParameter.FormNormalValueExpression, nullableMethodParameterType);
                                applicableMethodParameter.Power = ComputeConversionRank(applicableMethodParameter.MethodParameter.ParameterType, nullableMethodParameterType);
                            }

                            continue;
                        }

                        // A constant that parses into the parameter type is accepted through a
                        // Convert node, even without a common numeric type.
                        if (constantValueExpression != null
                            && ConstantFolder.CanParseConstant(constantValueExpression, applicableMethodParameter.MethodParameter.ParameterType))
                        {
                            applicableMethodParameter.FormNormalValueExpression = Expression.Convert(applicableMethodParameter.FormNormalValueExpression, applicableMethodParameter.MethodParameter.ParameterType);
                            continue;
                        }

                        // This is the last way to accept the argument: a conversion rank other
                        // than -1 lets a Convert node be added.
                        if (ExpressionHelpers.GetConversionRank(valueType, applicableMethodParameter.MethodParameter.ParameterType) != -1)
                        {
                            applicableMethodParameter.FormNormalValueExpression = Expression.Convert(applicableMethodParameter.FormNormalValueExpression, applicableMethodParameter.MethodParameter.ParameterType);
                            continue;
                        }

                        // No rule above accepted the argument, so the member is rejected and the
                        // parameter loop ends.
                        member.IsApplicable = false;
                        break;
                    }
                }
            }
        }

        // Third pass: an argument that started as a SyntaxNode now holds a compiled lambda, so its
        // ValueType and Power are refreshed from the new expression. The null check skips expanded
        // params groups, whose normal value is null.
        foreach (var applicableMethodParameter in member.NormalParameters)
        {
            if (applicableMethodParameter.ValueType == typeof(SyntaxNode)
                && applicableMethodParameter.FormNormalValueExpression != null)
            {
                applicableMethodParameter.ValueType = applicableMethodParameter.FormNormalValueExpression.Type;
                applicableMethodParameter.Power = ComputeConversionRank(applicableMethodParameter.MethodParameter.ParameterType, applicableMethodParameter.ValueType);
            }
        }

        // Named parameters get the same refresh, again assuming a normal value expression is
        // present.
        foreach (var applicableMethodParameter in member.NamedParameters)
        {
            if (applicableMethodParameter.ValueType == typeof(SyntaxNode))
            {
                applicableMethodParameter.ValueType = applicableMethodParameter.FormNormalValueExpression.Type;
                applicableMethodParameter.Power = ComputeConversionRank(applicableMethodParameter.MethodParameter.ParameterType, applicableMethodParameter.FormNormalValueExpression.Type);
            }
        }

        // This is false when any break above fired. Otherwise it is whatever value
        // member.IsApplicable held on entry, since no branch here sets it to true.
        return member.IsApplicable;
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Static delegate slots, each typed to the signature of one of the instance methods below,
        /// such as Func&lt;PropertyInfo, bool&gt; for HasIndexParameters.
        /// </summary>
        public static Func<PropertyInfo, bool> IndexedPropertyPredicate;
        public static Func<PropertyInfo, bool> PropertyIndexPredicate;
        public static Func<KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>>, ICollection<MemberInfo>> MemberKeysByName;
        public static Func<ICollection<MemberInfo>, IEnumerable<MethodInfo>> MethodsOfMemberKeys;
        public static Func<KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>>, ICollection<MemberInfo>> MemberKeysOfCache;
        public static Func<ICollection<MemberInfo>, IEnumerable<MethodInfo>> MethodsOfMemberKeySet;
        public static Func<KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>>, ICollection<MemberInfo>> MemberKeysOfTypeCache;
        public static Func<ICollection<MemberInfo>, IEnumerable<MethodInfo>> MethodsOfTypeMemberKeys;
        public static Func<KeyValuePair<string, ConcurrentDictionary<MethodInfo, byte>>, ICollection<MethodInfo>> MethodKeysByName;
        public static Func<ICollection<MethodInfo>, IEnumerable<MethodInfo>> MethodsOfMethodKeys;
        public static Func<KeyValuePair<string, ConcurrentDictionary<MethodInfo, byte>>, ICollection<MethodInfo>> MethodKeysOfCache;
        public static Func<ICollection<MethodInfo>, IEnumerable<MethodInfo>> MethodsOfMethodKeySet;
        public static Func<MethodInfo, MethodInfo> MethodIdentity;
        public static Func<KeyValuePair<MethodInfo, string>, MethodInfo> MethodFromNameKey;
        public static Func<KeyValuePair<string, ConcurrentDictionary<MethodInfo, byte>>, ICollection<MethodInfo>> MethodKeysByNameLookup;
        public static Func<ICollection<MethodInfo>, IEnumerable<MethodInfo>> MethodsOfLookupKeys;
        public static Func<KeyValuePair<string, ConcurrentDictionary<MethodInfo, byte>>, ICollection<MethodInfo>> MethodKeysOfLookupCache;
        public static Func<ICollection<MethodInfo>, IEnumerable<MethodInfo>> MethodsOfLookupKeySet;
        public static Func<ParameterExpressionInfo, bool> ParameterInfoFilter;
        public static Func<ApplicableMemberParameter, bool> IsParameterApplicable;
        public static Func<ApplicableMember, string> MemberSignatureText;
        public static Func<ApplicableMember, bool> IsMemberApplicable;
        public static Func<ApplicableMember, bool> IsMemberUsable;
        public static Func<ApplicableMember, IEnumerable<ApplicableMemberParameter>> MemberParameters;
        public static Func<ApplicableMember, ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>>> MemberParameterGrouping;
        public static Func<ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>>, int> GroupSize;
        public static Func<ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>>, ApplicableMember> GroupMember;
        public static Action<ApplicableMember> MemberAction;
        public static Func<Type, ApplicableMemberGenericArgument> CreateGenericArgument;
        public static Func<ParameterInfo, Type> ParameterTypeSelector;
        public static Func<ApplicableMemberParameter, Type> ParameterTypeOf;
        public static Func<ApplicableMemberGenericArgument, bool> IsGenericArgumentUnresolved;
        public static Func<ApplicableMemberParameter, bool> IsParameterLambda;
        public static Func<ApplicableMemberGenericArgument, bool> IsGenericArgumentUnbound;
        public static Func<ApplicableMemberGenericArgument, Type> GenericArgumentType;
        public static Func<ParameterExpressionInfo, bool> ParameterInfoFilterAlt;
        public static Func<ParameterExpressionInfo, Expression> ParameterInfoToExpression;
        public static Func<ParameterExpressionInfo, bool> ParameterInfoFilterSecond;

        /// <summary>
        /// Shared instance whose methods the delegate slots can be bound to.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        /// <summary>
        /// True for an indexed property such as this[int], and false for a plain property with no
        /// index parameters.
        /// </summary>
        internal bool HasIndexParameters(PropertyInfo property)
        {
            return property.GetIndexParameters().Length != 0;
        }

        internal bool HasIndexParametersAlt(PropertyInfo property)
        {
            return property.GetIndexParameters().Length != 0;
        }

        /// <summary>
        /// Returns the key collection of the inner dictionary and ignores the byte values; the keys
        /// are the cached members for that name.
        /// </summary>
        internal ICollection<MemberInfo> SelectMemberKeys(KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>> pair)
        {
            return pair.Value.Keys;
        }

        /// <summary>
        /// Cast is deferred: a key that is not a MethodInfo throws InvalidCastException only when
        /// the sequence is enumerated.
        /// </summary>
        internal IEnumerable<MethodInfo> CastToMethods(ICollection<MemberInfo> members)
        {
            return members.Cast<MethodInfo>();
        }

        internal ICollection<MemberInfo> SelectMemberKeysAlt(KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>> pair)
        {
            return pair.Value.Keys;
        }

        internal IEnumerable<MethodInfo> CastToMethodsAlt(ICollection<MemberInfo> members)
        {
            return members.Cast<MethodInfo>();
        }

        /// <summary>
        /// Same key selection as SelectMemberKeys, for dictionaries already keyed by MethodInfo.
        /// </summary>
        internal ICollection<MethodInfo> SelectMethodKeys(KeyValuePair<string, ConcurrentDictionary<MethodInfo, byte>> pair)
        {
            return pair.Value.Keys;
        }

        /// <summary>
        /// Returns the collection itself, as an enumerable of methods.
        /// </summary>
        internal IEnumerable<MethodInfo> AsMethods(ICollection<MethodInfo> methods)
        {
            return methods;
        }

        /// <summary>
        /// An override stands for the method it overrides, so the two are not ranked against each
        /// other as separate overloads.
        /// </summary>
        internal MethodInfo BaseDefinition(MethodInfo method)
        {
            // Non-virtual methods are returned as they are. For a virtual method,
            // GetBaseDefinition returns the method from the class that first declared it.
            return method.IsVirtual ? method.GetBaseDefinition() : method;
        }

        internal IEnumerable<ApplicableMemberParameter> SelectParameters(ApplicableMember member)
        {
            return member.Parameters;
        }

        internal ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>> GroupParameters(ApplicableMember member)
        {
            // Pairs the member with its own Parameters list so the two can be counted and selected
            // together.
            return new ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>>(member, member.Parameters);
        }

        internal int CountParameters(ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>> group)
        {
            // Number of parameters in the group's list.
            return group.Parameters.Count;
        }

        internal ApplicableMember SelectGroupMember(ParameterGroup<ApplicableMember, List<ApplicableMemberParameter>> group)
        {
            // The member the group was built from.
            return group.Member;
        }

        /// <summary>
        /// A member chosen again from a narrower list starts without the ambiguity an earlier
        /// comparison left on it.
        /// </summary>
        internal void ClearAmbiguous(ApplicableMember member)
        {
            member.IsAmbiguous = false;
        }

        internal ApplicableMemberGenericArgument NewGenericArgument(Type type)
        {
            // The new argument is known only by the type's name, for example "T". Its resolved
            // Type is filled in elsewhere.
            return new ApplicableMemberGenericArgument(type.Name);
        }

        internal Type SelectParameterType(ParameterInfo parameter)
        {
            // The declared type, which is a by-ref type for ref and out parameters.
            return parameter.ParameterType;
        }

        /// <summary>
        /// The type an argument gives to generic inference: an expanded params group counts as an
        /// array of its first value's type; a missing argument or a null constant gives null,
        /// which inference skips.
        /// </summary>
        internal Type ArgumentTypeOf(ApplicableMemberParameter parameter)
        {
            // Example: params values (1, 2) of type int give int[]. Only element 0 decides, so
            // mixed element types are not inspected here.
            if (parameter.FormExpandableValueExpressions != null)
                return parameter.FormExpandableValueExpressions[0].Type.MakeArrayType();

            if (parameter.FormNormalValueExpression == null)
                return null;

            if (parameter.FormNormalValueExpression is ConstantExpression constantExpression && constantExpression.Value == null)
                return null;

            return parameter.FormNormalValueExpression.Type;
        }

        internal bool IsUnresolved(ApplicableMemberGenericArgument argument)
        {
            // A generic argument with no Type assigned yet still needs inference.
            return argument.Type == null;
        }

        internal bool IsLambdaParameter(ApplicableMemberParameter parameter)
        {
            // Matches by type name only: Func`1, Func`2 and Expression`1 count as lambda
            // parameters, while other delegate types such as Action do not.
            return parameter.MethodParameter.ParameterType.Name.StartsWith("Func`") || parameter.MethodParameter.ParameterType.Name.StartsWith("Expression`");
        }

        internal Type ResolvedType(ApplicableMemberGenericArgument argument)
        {
            // The type inferred for this generic argument, or null while it is still unresolved.
            return argument.Type;
        }
    }
}
