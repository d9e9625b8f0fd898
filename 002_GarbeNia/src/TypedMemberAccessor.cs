/*
 * Specialises MemberAccessor for a known value type T0. The constructors take the same path, type,
 * expression or MemberInfo arguments as the base and set the same fields after chaining to the
 * base with an empty MemberInfo array, which leaves Members empty unless a MemberInfo constructor
 * replaces it. The read methods are declared new, so calls through a MemberAccessor reference
 * reach the base object-returning versions, while calls through this type or
 * ITypedMemberAccessor<T0> get T0.
 */
using System.Linq.Expressions;
using System.Reflection;

internal class TypedMemberAccessor<T0> : MemberAccessor, ITypedMemberAccessor<T0>
{
    internal TypedMemberAccessor() : base(Array.Empty<MemberInfo>())
    {
    }

    public TypedMemberAccessor(string memberName) : base(Array.Empty<MemberInfo>())
    {
        Path = memberName;
    }

    public TypedMemberAccessor(string memberName, IEnumerable<Type> memberTypes) : base(Array.Empty<MemberInfo>())
    {
        Path = memberName;
        PathTypes = memberTypes.ToArray();
    }

    public TypedMemberAccessor(string memberName, params Type[] memberTypes) : base(Array.Empty<MemberInfo>())
    {
        Path = memberName;
        PathTypes = memberTypes;
    }

    public TypedMemberAccessor(LambdaExpression expression) : base(Array.Empty<MemberInfo>())
    {
        Expression = expression;
    }

    public TypedMemberAccessor(MemberInfo memberInfo) : base(Array.Empty<MemberInfo>())
    {
        Members = new[] { memberInfo };
    }

    public TypedMemberAccessor(params MemberInfo[] memberInfos) : base(Array.Empty<MemberInfo>())
    {
        Members = memberInfos;
    }

    public TypedMemberAccessor(IEnumerable<MemberInfo> memberInfos) : base(Array.Empty<MemberInfo>())
    {
        Members = memberInfos.ToArray();
    }

    public new T0 GetValue()
    {
        throw new Exception("Not implemented");
    }

    public new T0 GetValue(params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public new T0 GetValue(IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    /// <summary>
    /// Shares Getter and CachedGetterType with the base class, so typed and untyped reads on one
    /// instance reuse the same delegate. The cast throws when the value is not a T0, including a
    /// null result when T0 is a non-nullable value type.
    /// </summary>
    public new T0 GetValue(object obj)
    {
        Type type = obj.GetType();

        if (Getter == null || type != CachedGetterType)
        {
            CachedGetterType = type;
            Getter = DelegateCache.PropertyGetters.GetOrAdd(GetTypeKey(type), (string key) => CreateGetter(type, key));
        }

        return (T0)Getter(obj);
    }

    public new T0 GetValue(object obj, params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public new T0 GetValue(object obj, IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(T0 value)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(T0 value, params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(T0 value, IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(object obj, T0 value)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(object obj, T0 value, params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(object obj, T0 value, IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }
}
