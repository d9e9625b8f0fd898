/*
 * Reads and writes a member on a target object, named by a dotted path optionally qualified by
 * types, by a chain of MemberInfo objects, or by a lambda expression. The delegates that do the
 * work come from AccessorFactory and are held in DelegateCache under a key joining the target type
 * with the accessor's description, so accessors with the same description on the same type share
 * one delegate. Each instance also keeps its last getter and setter with the runtime type each was
 * fetched for, and fetches again only when the target type changes. Because the description and
 * the keys are cached on first use, the description fields must be set before the first read or
 * write.
 */
using System.Data;
using System.Linq.Expressions;
using System.Reflection;

internal class MemberAccessor : Accessor
{
    /// <summary>
    /// Built from the first type that needs a delegate and reused by every later getter or setter
    /// build on this instance.
    /// </summary>
    internal MemberMapping? Binding;
    internal string? Path;
    internal Type[]? PathTypes;
    internal bool ReadOnly;
    internal LambdaExpression? Expression;
    internal MemberInfo[]? Members;
    /// <summary>
    /// Cached result of ToString; nothing in this class resets it, so later changes to Path,
    /// Expression or Members do not alter the description or the cache keys.
    /// </summary>
    internal string? DisplayText;
    internal Func<object, object>? Getter;
    internal Func<object, IEnumerable<object>, object>? ParameterizedGetter;
    internal Type? CachedGetterType;
    internal Action<object, object>? Setter;
    internal Action<object, object, IEnumerable<object>>? ParameterizedSetter;
    internal Type? CachedSetterType;
    internal Func<object>? NoArgGetter;
    internal Func<IEnumerable<object>, object>? EnumerableGetter;
    internal Action<object>? ValueSetter;
    internal Action<object, IEnumerable<object>>? EnumerableSetter;
    internal Dictionary<Type, string> TypeNameCache = new Dictionary<Type, string>();

    private bool isEnabled;
    private int order;
    private bool isGeography;

    public MemberAccessor(string memberName)
    {
        Path = memberName;
    }

    public MemberAccessor(string memberName, IEnumerable<Type> memberTypes)
    {
        Path = memberName;
        PathTypes = memberTypes.ToArray();
    }

    public MemberAccessor(string memberName, params Type[] memberTypes)
    {
        Path = memberName;
        PathTypes = memberTypes;
    }

    public MemberAccessor(LambdaExpression expression)
    {
        Expression = expression;
    }

    public MemberAccessor(params MemberInfo[] memberInfos)
    {
        Members = memberInfos;
    }

    public MemberAccessor(IEnumerable<MemberInfo> memberInfos)
    {
        Members = memberInfos.ToArray();
    }

    public bool IsEnabled
    {
        get => isEnabled;
        set => isEnabled = value;
    }

    public int Order
    {
        get => order;
        set => order = value;
    }

    public bool IsGeography
    {
        get => isGeography;
        set => isGeography = value;
    }

    public bool IsReadOnly
    {
        get => ReadOnly;
    }

    public bool HasLength { get; set; }

    public int MaxLength { get; set; }

    /// <summary>
    /// Walks every path segment except the last and fills any null property along the way with a
    /// new instance of its type, so a later write to the final segment has an object to land on.
    /// For "Address.City" this makes obj.Address non-null and leaves City alone; a single-segment,
    /// null or empty path does nothing.
    /// </summary>
    public virtual void CreateIntermediates(object obj)
    {
        object current = obj;

        if (!string.IsNullOrEmpty(Path))
        {
            string[] parts = Path.Split('.');
            if (parts.Length == 1)
            {
                return;
            }

            for (int index = 0; index < parts.Length - 1; index++)
            {
                PropertyInfo property = current.GetType().GetProperty(parts[index])!;
                object? value = property.GetValue(current, null);

                if (value == null)
                {
                    value = Activator.CreateInstance(property.PropertyType);
                    property.SetValue(current, value, null);
                }

                current = value!;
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
    /// Uses the runtime type of obj, so passing two subclasses alternately causes a cache lookup on
    /// every call; GetOrAdd calls CreateGetter only when the shared cache lacks the key.
    /// </summary>
    public virtual object GetValue(object obj)
    {
        Type type = obj.GetType();

        if (Getter == null || type != CachedGetterType)
        {
            CachedGetterType = type;
            Getter = DelegateCache.PropertyGetters.GetOrAdd(GetTypeKey(type), (string key) => CreateGetter(type, key));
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

    /// <summary>
    /// Performs the same getter lookup as GetValue(object) without reading, so the delegate is
    /// ready before a loop of reads; the return value is always null.
    /// </summary>
    public virtual Type? PrepareGetterCache(object obj)
    {
        Type type = obj.GetType();

        if (Getter == null || type != CachedGetterType)
        {
            CachedGetterType = type;
            Getter = DelegateCache.PropertyGetters.GetOrAdd(GetTypeKey(type), (string key) => CreateGetter(type, key));
        }

        return null;
    }

    /// <summary>
    /// DBNull.Value is turned into null first so a database null is written as a plain null; the
    /// setter cache is tracked separately from the getter cache through CachedSetterType.
    /// </summary>
    public virtual void SetValue(object obj, object value)
    {
        Type type = obj.GetType();

        if (value == DBNull.Value)
        {
            value = null;
        }

        if (Setter == null || type != CachedSetterType)
        {
            CachedSetterType = type;
            Setter = DelegateCache.PropertySetters.GetOrAdd(GetTypeKey(type), (string key) => CreateSetter(type));
        }

        Setter(obj, value);
    }

    /// <summary>
    /// Key is hash code, ";", assembly-qualified name (FullName when that is empty), ";", then
    /// ToString(). For a Person type and path "Address.City" it ends in ";Address.City". Because
    /// ToString is virtual, a subclass's own description, such as a column name, goes into the key.
    /// </summary>
    public string GetTypeKey(Type tObj)
    {
        if (!TypeNameCache.ContainsKey(tObj))
        {
            string stringRepresentation = ToString()!;
            string tIdKey = string.IsNullOrEmpty(tObj.AssemblyQualifiedName) ? tObj.FullName ?? "" : tObj.AssemblyQualifiedName;

            string[] tParams = [tObj.GetHashCode().ToString(), ";", tIdKey, ";", stringRepresentation];

            string result = string.Concat(tParams);

            TypeNameCache.Add(tObj, result);
        }

        return TypeNameCache[tObj];
    }

    public string GetDescription()
    {
        return ToString();
    }

    /// <summary>
    /// A Path takes precedence over Members, and CreateSetter chooses the same way and shares the
    /// same Binding, so whichever runs first fixes the type it is built for. With neither Path nor
    /// Members set, the result is null.
    /// </summary>
    public Func<object, object> CreateGetter(Type type, string memberName)
    {
        if (Path != null)
        {
            if (Binding == null)
            {
                Binding = new MemberMapping(type, Path);
            }

            return AccessorFactory.CreateGetter<object>(type, Binding);
        }

        if (Members != null)
        {
            return AccessorFactory.CreateGetter<object>(type, Members);
        }

        return null;
    }

    internal Action<object, object> CreateSetter(Type type)
    {
        if (Path != null)
        {
            if (Binding == null)
            {
                Binding = new MemberMapping(type, Path);
            }

            return AccessorFactory.CreateSetter<object>(type, Binding);
        }

        if (Members != null)
        {
            return AccessorFactory.CreateSetter<object>(type, Members);
        }

        return null;
    }

    /// <summary>
    /// Picks the first available source in the order Path, Expression, Members and caches it.
    /// PathTypes names are appended straight after the path, so "Id" with [int, string] gives
    /// "IdSystem.Int32.System.String"; Members [Address, City] give "Address.City". With none of
    /// the three set it throws.
    /// </summary>
    public override string ToString()
    {
        if (DisplayText == null)
        {
            if (Path != null)
            {
                int num;
                if (PathTypes != null)
                {
                    num = 0;
                }
                else
                {
                    num = 1;
                }

                DisplayText = num != 0 ? Path : Path + string.Join(".", PathTypes.AsEnumerable());
            }
            else
            {
                if (Expression != null)
                {
                    DisplayText = Expression.ToString();
                }
                else
                {
                    if (Members != null)
                    {
                        DisplayText = string.Join(".", Members.Select((MemberInfo x) => x.Name));
                    }
                    else
                    {
                        throw new Exception("An unknow error occured.");
                    }
                }
            }
        }

        return DisplayText;
    }
}
