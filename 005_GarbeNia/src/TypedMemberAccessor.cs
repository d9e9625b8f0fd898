/*
 * Typed form of MemberAccessor that is built from the same three kinds of description. Its
 * GetValue(object) uses the same per-type delegate caching as the base class and casts the boxed
 * result to T0. Untyped writes go through the inherited SetValue(object, object) and its cached
 * setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Represents a single value in a set of cells and that is extracted through
/// a property or a field.
/// </summary>
internal class TypedMemberAccessor<T0> : MemberAccessor, ITypedAccessor<T0>, IAccessor
{
    #region Ctor
    #region Internal
    /// <summary>
    /// Every constructor starts from the base member-list constructor with an empty array, so
    /// Members is an empty, non-null array unless a member constructor replaces it.
    /// </summary>
    internal TypedMemberAccessor() : base(new MemberInfo[0])
    {
    }
    #endregion
    #region Public
    public TypedMemberAccessor(string path) : this()
    {
        PathText = path;
    }
    public TypedMemberAccessor(string path, IEnumerable<Type> types) : base(new MemberInfo[0])
    {
        PathText = path;
        TypeArguments = types.ToArray();
    }
    public TypedMemberAccessor(string path, params Type[] types) : base(new MemberInfo[0])
    {
        PathText = path;
        TypeArguments = types;
    }
    public TypedMemberAccessor(LambdaExpression expression) : base(new MemberInfo[0])
    {
        Lambda = expression;
    }
    public TypedMemberAccessor(MemberInfo memberInfo) : base(new MemberInfo[0])
    {
        Members = new[] { memberInfo };
    }
    public TypedMemberAccessor(params MemberInfo[] memberInfos) : base(new MemberInfo[0])
    {
        Members = memberInfos;
    }
    public TypedMemberAccessor(IEnumerable<MemberInfo> memberInfos) : base(new MemberInfo[0])
    {
        Members = memberInfos.ToArray();
    }
    #endregion
    #endregion

    #region IAccessor methods implementation
    public T0 GetValue()
    {
        throw new Exception("Not implemented");
    }

    public T0 GetValue(params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public T0 GetValue(IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    /// <summary>
    /// Returns the cell value corresponding to this accessor.
    /// </summary>
    /// <param name="obj">Object use to find and get the current value corresponding to the current accessor.</param>
    /// <returns>Value</returns>
    public T0 GetValue(object obj)
    {
        Type type = obj.GetType();

        // Getter, GetterType and the type keys are the fields inherited from the base class, so
        // typed and untyped reads on one instance share the same stored delegate.
        if (Getter == null || type != GetterType)
        {
            GetterType = type;
            Getter = DelegateCache.SingleArgFunctions.GetOrAdd(GetTypeKey(type), key => CreateGetter(type, key));
        }

        // The cast unboxes or downcasts the result. A boxed int with T0 of long throws
        // InvalidCastException, and a null result with a non-nullable value type for T0 throws
        // NullReferenceException.
        return (T0)Getter(obj);
    }

    public T0 GetValue(object obj, params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public T0 GetValue(object obj, IEnumerable<object> parameterValues)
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
    #endregion
}
