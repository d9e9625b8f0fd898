/*
 * Reads and writes a value on an object through one of three descriptions: a dotted property path
 * (optionally with type arguments), a lambda, or a list of members. For each runtime type it
 * builds a getter or setter delegate and stores it in a shared cache under a string key made from
 * the type and this accessor's description. The instance also keeps the last delegate and its
 * type, so repeated calls with the same type skip the cache lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal class MemberAccessor : IAccessor
{
    /// <summary>
    /// Parsed form of PathText and the type it was parsed against. CreateGetter and CreateSetter
    /// parse it again whenever they are given a different type.
    /// </summary>
    internal PropertyPath Path;
    internal Type PathType;
    internal string PathText;
    internal Type[] TypeArguments;
    internal bool IsPositionValue;
    internal Dictionary<Type, string> TypeKeys = new Dictionary<Type, string>();
    internal LambdaExpression Lambda;
    internal MemberInfo[] Members;
    /// <summary>
    /// Set by the first ToString call and never recomputed. Changing PathText, Lambda or Members
    /// afterwards changes neither the description nor the cache keys built from it.
    /// </summary>
    internal string CachedName;
    internal Func<object, object> Getter;
    internal Func<object, IEnumerable<object>, object> IndexedGetter;
    internal Type GetterType;
    internal Action<object, object> Setter;
    internal Action<object, object, IEnumerable<object>> IndexedSetter;
    internal Type SetterType;
    internal Func<object> ParameterlessGetter;
    internal Func<IEnumerable<object>, object> ParameterGetter;
    internal Action<object> ValueSetter;
    internal Action<object, IEnumerable<object>> ParameterSetter;
    private bool isStringDataType;
    private int truncateLength;
    private bool isGeography;

    #region ctor

    public MemberAccessor(string path)
    {
        PathText = path;
    }

    public MemberAccessor(string path, IEnumerable<Type> types)
    {
        PathText = path;
        TypeArguments = types.ToArray();
    }
    public MemberAccessor(string path, params Type[] types)
    {
        PathText = path;
        TypeArguments = types;
    }

    public MemberAccessor(LambdaExpression expression)
    {
        Lambda = expression;
    }

    public MemberAccessor(params MemberInfo[] memberInfos)
    {
        Members = memberInfos;
    }

    public MemberAccessor(IEnumerable<MemberInfo> memberInfos)
    {
        Members = memberInfos.ToArray();
    }
    #endregion

    #region Properties
    public bool IsStringDataType
    {
        get { return isStringDataType; }
        set { isStringDataType = value; }
    }

    public int TruncateLength
    {
        get { return truncateLength; }
        set { truncateLength = value; }
    }

    public bool IsGeography
    {
        get { return isGeography; }
        set { isGeography = value; }
    }

    public bool IsPosition
    {
        get { return IsPositionValue; }
    }
    #endregion

    #region Keys and delegates
    public string GetTypeKey(Type type)
    {
        // Each type's key is built once and then reused from TypeKeys.
        if (!TypeKeys.ContainsKey(type))
        {
            string description = ToString();
            string typeName = !string.IsNullOrEmpty(type.AssemblyQualifiedName) ? type.AssemblyQualifiedName : type.FullName;
            // The key is the type's hash code, its assembly-qualified name (or its full name when
            // that is empty) and the description, joined by ';'. Accessors with the same
            // description on the same type therefore get the same cached delegate.
            string key = string.Concat(type.GetHashCode(), ";", typeName, ";", description);
            TypeKeys.Add(type, key);
        }
        return TypeKeys[type];
    }

    public string GetDescription()
    {
        return ToString();
    }

    /// <summary>
    /// A path takes precedence over a member list, and a member list over a lambda; when none is set
    /// this returns null, and that null is what the delegate cache stores.
    /// </summary>
    public Func<object, object> CreateGetter(Type type, string key)
    {
        if (PathText != null)
        {
            if (Path == null || PathType != type)
            {
                // The path is parsed against the given type and reused while that type stays the
                // same.
                Path = new PropertyPath(type, PathText);
                PathType = type;
            }
            // A new delegate is built on every call. GetValue and SetValue avoid rebuilding by
            // going through DelegateCache.
            return ExpressionBuilder.BuildGetter2<object>(type, Path);
        }

        if (Members != null)
        {
            return ExpressionBuilder.BuildGetterForMembers2<object>(type, Members);
        }

        if (Lambda != null)
        {
            // Adapts the lambda to Func<object, object>: the object argument is cast to the
            // lambda's first parameter type, the lambda is invoked and its result is boxed. The
            // lambda must take at least one parameter, and only the first is supplied.
            ParameterExpression parameter = Expression.Parameter(typeof(object), "obj");
            Expression body = Expression.Invoke(Lambda, Expression.Convert(parameter, Lambda.Parameters[0].Type));
            return Expression.Lambda<Func<object, object>>(Expression.Convert(body, typeof(object)), parameter).Compile();
        }

        return null;
    }

    /// <summary>
    /// Follows the path and member branches of CreateGetter and reuses Path the same way. It has no
    /// lambda branch, so an accessor that has only a lambda gets a null setter.
    /// </summary>
    internal Action<object, object> CreateSetter(Type type)
    {
        if (PathText != null)
        {
            if (Path == null || PathType != type)
            {
                Path = new PropertyPath(type, PathText);
                PathType = type;
            }
            return ExpressionBuilder.BuildSetter2<object>(type, Path);
        }

        if (Members != null)
        {
            return ExpressionBuilder.BuildSetterForMembers2<object>(type, Members);
        }

        return null;
    }
    #endregion

    #region ToString
    public override string ToString()
    {
        if (CachedName == null)
        {
            // Path is checked before lambda and lambda before members, which differs from
            // CreateGetter's order. Type arguments are appended with no separator after the path:
            // the path "Items" with Int32 and String gives "ItemsSystem.Int32.System.String".
            if (PathText != null)
            {
                CachedName = TypeArguments == null ? PathText : PathText + string.Join(".", TypeArguments.AsEnumerable());
            }
            else if (Lambda != null)
            {
                CachedName = Lambda.ToString();
            }
            else if (Members != null)
            {
                CachedName = string.Join(".", Members.Select(it => it.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }
        return CachedName;
    }
    #endregion

    #region IAccessor methods
    /// <summary>
    /// Creates the missing intermediate objects along the path of this accessor.
    /// </summary>
    /// <param name="obj">Root object of the path.</param>
    public virtual void CreateNestedObjects(object obj)
    {
        object current = obj;
        if (!string.IsNullOrEmpty(PathText))
        {
            // Only the segments before the last are visited. For "Address.City.Name", Address and
            // then City are read, and each null one is created with its type's parameterless
            // constructor and assigned back before the walk goes deeper. Each segment must name a
            // public property of the current object's runtime type.
            string[] names = PathText.Split('.');
            if (names.Length == 1)
            {
                return;
            }

            for (int i = 0; i < names.Length - 1; i++)
            {
                PropertyInfo property = current.GetType().GetProperty(names[i]);
                object value = property.GetValue(current, null);
                if (value == null)
                {
                    value = Activator.CreateInstance(property.PropertyType);
                    property.SetValue(current, value, null);
                }
                current = value;
            }
        }
    }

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

    /// <summary>
    /// Returns the cell value corresponding to this accessor.
    /// </summary>
    /// <param name="obj">Object use to find and get the current value corresponding to the current accessor.</param>
    /// <returns>Value</returns>
    public virtual object GetValue(object obj)
    {
        Type type = obj.GetType();

        // The stored getter is reused while the object's runtime type equals GetterType. Otherwise
        // it is fetched from DelegateCache, or built and added there, under this type's key.
        if (Getter == null || type != GetterType)
        {
            GetterType = type;
            Getter = DelegateCache.SingleArgFunctions.GetOrAdd(GetTypeKey(type), key => CreateGetter(type, key));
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

    public virtual Type GetMemberType(object obj)
    {
        Type type = obj.GetType();

        if (Getter == null || type != GetterType)
        {
            GetterType = type;
            Getter = DelegateCache.SingleArgFunctions.GetOrAdd(GetTypeKey(type), key => CreateGetter(type, key));
        }

        return null;
    }

    /// <summary>
    /// Sets the value corresponding to this accessor replacing it to indicate value.
    /// </summary>
    /// <param name="obj">Object use to find and set the current value corresponding to the current accessor.</param>
    /// <param name="value">Value the set</param>
    public virtual void SetValue(object obj, object value)
    {
        Type type = obj.GetType();

        // DBNull, which data readers return for SQL NULL, becomes null before it reaches the
        // setter.
        if (value == System.DBNull.Value)
        {
            value = null;
        }

        // Setters live in BinaryActions and getters in SingleArgFunctions, so the same key string
        // can serve both without clashing.
        if (Setter == null || type != SetterType)
        {
            SetterType = type;
            Setter = DelegateCache.BinaryActions.GetOrAdd(GetTypeKey(type), key => CreateSetter(type));
        }

        Setter(obj, value);
    }
    #endregion
}
