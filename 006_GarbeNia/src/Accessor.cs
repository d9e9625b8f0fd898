/*
 * Reads and writes a value on a target object through a member name, a member list or an
 * expression. GetValue(object) and SetValue take the target's runtime type and build a key from
 * that type's name plus the ToString description. They then fetch a delegate from DelegateCache,
 * handing it a factory that builds one through AccessorFactory. Each instance also keeps the last
 * delegate with the type it was made for, so repeated calls on one type skip the key and cache
 * lookup. Subclasses override GetValue, SetValue and ToString to serve constants, delegates, data
 * rows or readers instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal class Accessor : IAccessor
{
    /// <summary>
    /// Member path resolved for BindingType; CreateGetter and CreateSetter both use it and rebuild
    /// it only when the target type changes.
    /// </summary>
    internal MemberPath Binding;
    private Type BindingType;
    internal string Name;
    internal Type[] TypeArguments;
    internal bool SpecialFlag;
    internal LambdaExpression Expression;
    internal MemberInfo[] Members;
    internal string DescriptionCache;
    /// <summary>
    /// Last getter fetched, valid only for objects whose runtime type equals GetterType; Setter and
    /// SetterType pair up the same way.
    /// </summary>
    internal Func<object, object> Getter;
    internal Func<object, IEnumerable<object>, object> IndexedGetter;
    internal Type GetterType;
    internal Action<object, object> Setter;
    internal Action<object, object, IEnumerable<object>> IndexedSetter;
    internal Type SetterType;
    internal Func<object> ParameterlessGetter;
    internal Func<IEnumerable<object>, object> EnumerableGetter;
    internal Action<object> SingleSetter;
    internal Action<object, IEnumerable<object>> EnumerableSetter;

    public virtual object GetValue()
    {
        throw new Exception("Not implemented");
    }

    public virtual object GetValue(IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public virtual object GetValue(params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public virtual object GetValue(object obj)
    {
        Type type;
        type = obj.GetType();

        // The local fields are refreshed on first use or when the object's type differs from the
        // last one, so calls on types A, A, B, A go to DelegateCache three times.
        if (Getter == null || type != GetterType)
        {
            GetterType = type;
            Getter = DelegateCache.PropertyGetters.GetOrAdd(GetTypeKey(type), key => CreateGetter(type, key));
        }

        return Getter(obj);
    }

    public virtual object GetValue(object obj, IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public virtual object GetValue(object obj, params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public virtual Type GetValueType(object obj)
    {
        Type type;
        type = obj.GetType();

        if (Getter == null || type != GetterType)
        {
            GetterType = type;
            Getter = DelegateCache.PropertyGetters.GetOrAdd(GetTypeKey(type), key => CreateGetter(type, key));
        }

        return null;
    }

    public virtual void SetValue(object obj, object value)
    {
        Type type;
        type = obj.GetType();

        // DBNull coming from database sources becomes null before the setter runs.
        if (value == DBNull.Value)
        {
            value = null;
        }

        if (Setter == null || type != SetterType)
        {
            SetterType = type;
            // Setters come from a separate cache from getters, so one key can map to a getter and
            // a setter.
            Setter = DelegateCache.PropertySetters.GetOrAdd(GetTypeKey(type), key => CreateSetter(type));
        }

        Setter(obj, value);
    }

    /// <summary>
    /// Memoizes the key GetTypeKey builds for each type seen by this instance.
    /// </summary>
    internal Dictionary<Type, string> TypeNames = new Dictionary<Type, string>();

    public Accessor(string name)
    {
        Name = name;
    }

    public Accessor(string name, IEnumerable<Type> types)
    {
        Name = name;
        TypeArguments = types.ToArray();
    }

    public Accessor(string name, params Type[] types)
    {
        Name = name;
        TypeArguments = types;
    }

    public Accessor(LambdaExpression expression)
    {
        Expression = expression;
    }

    /// <summary>
    /// A subclass calling base() with no arguments reaches this constructor, which leaves Members
    /// an empty array rather than null.
    /// </summary>
    public Accessor(params MemberInfo[] members)
    {
        Members = members;
    }

    public Accessor(IEnumerable<MemberInfo> members)
    {
        Members = members.ToArray();
    }

    public bool AutoTruncate { get; set; }
    public int AutoTruncateSize { get; set; }

    public bool IsSpecial => SpecialFlag;

    public string GetTypeKey(Type type)
    {
        if (!TypeNames.ContainsKey(type))
        {
            var plain = ToString();
            // When AssemblyQualifiedName is empty, FullName is used instead. The description
            // follows a semicolon, so accessors with equal descriptions on the same type produce
            // the same key.
            var fullname = (!string.IsNullOrEmpty(type.AssemblyQualifiedName) ? type.AssemblyQualifiedName : type.FullName) + ";" + plain;
            TypeNames.Add(type, fullname);
        }

        return TypeNames[type];
    }

    public string Describe()
    {
        return ToString();
    }

    public Func<object, object> CreateGetter(Type type, string withMethodName)
    {
        if (Name != null)
        {
            // The member path is resolved against the given type and reused while that type stays
            // the same.
            if (Binding == null || BindingType != type)
            {
                Binding = new MemberPath(type, Name);
                BindingType = type;
            }

            return AccessorFactory.CreateGetter<object>(type, Binding);
        }
        else if (Members != null)
        {
            return AccessorFactory.CreateGetterFromMembers<object>(type, Members);
        }

        return null;
    }

    internal Action<object, object> CreateSetter(Type type)
    {
        if (Name != null)
        {
            if (Binding == null || BindingType != type)
            {
                Binding = new MemberPath(type, Name);
                BindingType = type;
            }

            return AccessorFactory.CreateSetter<object>(type, Binding);
        }
        else if (Members != null)
        {
            return AccessorFactory.CreateSetterFromMembers<object>(type, Members);
        }

        return null;
    }

    public override string ToString()
    {
        // The description is computed once and stored, so later changes to Name, TypeArguments,
        // Expression or Members alter neither it nor the cache keys built from it.
        if (DescriptionCache == null)
        {
            if (Name != null)
            {
                // Type names are appended directly after Name with no separator, e.g. Name "Get"
                // with Int32 and String gives "GetSystem.Int32.System.String".
                if (TypeArguments == null)
                    DescriptionCache = Name;
                else
                    DescriptionCache = Name + string.Join(".", TypeArguments.AsEnumerable());
            }
            else if (Expression != null)
            {
                DescriptionCache = Expression.ToString();
            }
            else if (Members != null)
            {
                // Members are joined by name, e.g. members Address then City give "Address.City".
                DescriptionCache = string.Join(".", Members.Select(i => i.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }

        return DescriptionCache;
    }
}
