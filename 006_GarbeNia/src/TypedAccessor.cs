/*
 * Adds a result type T0 through typed GetValue and SetValue overloads that sit on the base class's
 * delegate caching. Its GetValue(object) hides the base method rather than overriding it, so
 * callers holding an Accessor reference get the untyped version. All constructors chain through
 * the internal parameterless one before setting Name, Expression or Members.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal class TypedAccessor<T0> : Accessor, ITypedAccessor<T0>, IAccessor
{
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

    public T0 GetValue(object obj)
    {
        Type type;
        type = obj.GetType();

        if (Getter == null || GetterType != type)
        {
            GetterType = type;
            // Uses the same key and DelegateCache as Accessor.GetValue, so typed and untyped
            // accessors with equal descriptions on one type look up the same entry.
            Getter = DelegateCache.PropertyGetters.GetOrAdd(GetTypeKey(type), key => CreateGetter(type, key));
        }

        // Casts the object result to T0; a null result for a value-type T0, or an object of
        // another type, throws here.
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

    /// <summary>
    /// base() reaches Accessor's params MemberInfo[] constructor with no arguments, so Members
    /// starts as an empty array; a Name set afterwards takes priority in CreateGetter and ToString.
    /// </summary>
    internal TypedAccessor() : base()
    {
    }

    public TypedAccessor(string name) : this()
    {
        Name = name;
    }

    public TypedAccessor(string name, IEnumerable<Type> types) : this()
    {
        Name = name;
        TypeArguments = types.ToArray();
    }

    public TypedAccessor(string name, params Type[] types) : this()
    {
        Name = name;
        TypeArguments = types;
    }

    public TypedAccessor(LambdaExpression expression) : this()
    {
        Expression = expression;
    }

    public TypedAccessor(MemberInfo member) : this()
    {
        // A single member is wrapped in a one-element array so it follows the same path as a
        // member list.
        Members = new MemberInfo[] { member };
    }

    public TypedAccessor(params MemberInfo[] members) : this()
    {
        Members = members;
    }

    public TypedAccessor(IEnumerable<MemberInfo> members) : this()
    {
        Members = members.ToArray();
    }
}
