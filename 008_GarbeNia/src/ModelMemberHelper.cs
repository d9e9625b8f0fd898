using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal class MemberAccessor : ValueAccessor
{
    internal PathParser Resolver;
    internal string memberString;
    internal Type[] Types;
    internal bool HasFixedValue;
    internal LambdaExpression Expression;
    internal MemberInfo[] Members;
    internal string CachedName;
    internal Func<object, object> Getter;
    internal Func<object, IEnumerable<object>, object> IndexedGetter;
    internal Type GetterTargetType;
    internal Action<object, object> Setter;
    internal Action<object, object, IEnumerable<object>> IndexedSetter;
    internal Type SetterTargetType;
    internal Func<object> ParameterlessGetter;
    internal Func<IEnumerable<object>, object> ParameterizedGetter;
    internal Action<object> ParameterlessSetter;
    internal Action<object, IEnumerable<object>> ParameterizedSetter;
    private bool isTracked;
    private int order;
    private bool isGeography;

    internal Dictionary<Type, string> typeKeyCache = new Dictionary<Type, string>();

    /// <summary>
    /// Create an instance of <see cref="MemberAccessor"/>.
    /// </summary>
    /// <param name="memberString">The path of the member.</param>
    public MemberAccessor(string memberString)
    {
        this.memberString = memberString;
    }

    /// <summary>
    /// Create an instance of <see cref="MemberAccessor"/>.
    /// </summary>
    /// <param name="memberString">The path of the member.</param>
    /// <param name="types">The list of type.</param>
    public MemberAccessor(string memberString, IEnumerable<Type> types)
    {
        this.memberString = memberString;
        this.Types = types.ToArray();
    }

    /// <summary>
    /// Create an instance of <see cref="MemberAccessor"/>.
    /// </summary>
    /// <param name="memberString">The path of the member.</param>
    /// <param name="types">The list of type.</param>
    public MemberAccessor(string memberString, params Type[] types)
    {
        this.memberString = memberString;
        this.Types = types;
    }

    /// <summary>
    /// Create an instance of <see cref="MemberAccessor"/>.
    /// </summary>
    /// <param name="expression">The expression of the member.</param>
    public MemberAccessor(LambdaExpression expression)
    {
        this.Expression = expression;
    }

    /// <summary>
    /// Create an instance of <see cref="MemberAccessor"/>.
    /// </summary>
    /// <param name="members">The list of members used to generate the path.</param>
    public MemberAccessor(params MemberInfo[] members)
    {
        this.Members = members;
    }

    /// <summary>
    /// Create an instance of <see cref="MemberAccessor"/>.
    /// </summary>
    /// <param name="members">The list of members used to generate the path.</param>
    public MemberAccessor(IEnumerable<MemberInfo> members)
    {
        this.Members = members.ToArray();
    }

    public bool IsTracked
    {
        get => this.isTracked;
        set => this.isTracked = value;
    }

    public int Order
    {
        get => order;
        set => order = value;
    }

    /// <summary>
    /// Indicates if the member is considered as a geography field.
    /// </summary>
    public bool IsGeography
    {
        get => this.isGeography;
        set => this.isGeography = value;
    }

    public bool IsFixedValue => this.HasFixedValue;

    /// <summary>
    /// Walks every segment except the last and creates any null intermediate object with its
    /// parameterless constructor. For "Address.City", a null Address is created and assigned, while
    /// City is left untouched. Each segment must be a public instance property of the current
    /// runtime type.
    /// </summary>
    public virtual void InitializeNestedProperties(object obj)
    {
        object current = obj;

        if (!string.IsNullOrEmpty(this.memberString))
        {
            string[] names = this.memberString.Split('.');

            // A single-segment path has no intermediate objects to create.
            if (names.Length == 1)
            {
                return;
            }

            for (int i = 0; i < names.Length - 1; i++)
            {
                // The lookup uses the runtime type, so properties declared only on a subclass are
                // also found.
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
    /// The compiled getter is kept for the last runtime type seen. Alternating between two types
    /// fetches it again from the shared cache on each switch, but never recompiles it.
    /// </summary>
    public virtual object GetValue(object obj)
    {
        Type type = obj.GetType();

        // cache action if same type
        if (this.Getter == null || this.GetterTargetType != type)
        {
            this.GetterTargetType = type;
            // The shared cache is keyed by type plus path, so accessors with the same path on the
            // same type reuse one compiled delegate.
            this.Getter = DelegateCache2.getters.GetOrAdd(this.GetTypeCacheKey(type), key => this.CreateGetter(type, key));
        }

        return this.Getter(obj);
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
    /// Warms the getter cache for the runtime type of obj without reading a value. It always
    /// returns null.
    /// </summary>
    public virtual Type PrepareGetter(object obj)
    {
        Type type = obj.GetType();

        if (this.Getter == null || this.GetterTargetType != type)
        {
            this.GetterTargetType = type;
            this.Getter = DelegateCache2.getters.GetOrAdd(this.GetTypeCacheKey(type), key => this.CreateGetter(type, key));
        }

        return null;
    }

    /// <summary>
    /// The setter is cached per runtime type in the same way as the getter.
    /// </summary>
    public virtual void SetValue(object obj, object value)
    {
        Type type = obj.GetType();

        // Database nulls arrive as DBNull. They are mapped to null so they can be assigned to
        // reference and nullable members.
        if (value == DBNull.Value)
        {
            value = null;
        }

        // cache action if same type
        if (this.Setter == null || this.SetterTargetType != type)
        {
            this.SetterTargetType = type;
            this.Setter = DelegateCache2.setters.GetOrAdd(this.GetTypeCacheKey(type), key => this.CreateSetter(type));
        }

        this.Setter(obj, value);
    }

    /// <summary>
    /// The key is memoized per instance and per type, so the path string is built once. For
    /// example, path "Address.City" on type Customer gives "&lt;hash&gt;;&lt;assembly-qualified
    /// name of Customer&gt;;Address.City".
    /// </summary>
    public string GetTypeCacheKey(Type type)
    {
        if (this.typeKeyCache.ContainsKey(type) == false)
        {
            string path = this.ToString();

            // AssemblyQualifiedName can be null, for example for generic type parameters. FullName
            // is then used instead.
            string typeName = !string.IsNullOrEmpty(type.AssemblyQualifiedName) ? type.AssemblyQualifiedName : type.FullName;

            // The hash code is combined with the name so that two types with the same name still
            // get different keys.
            string str = type.GetHashCode() + ";" + typeName + ";" + path;

            this.typeKeyCache.Add(type, str);
        }

        return this.typeKeyCache[type];
    }

    public string DescribePath()
    {
        return this.ToString();
    }

    /// <summary>
    /// Compile the getter of the type using the members or string.
    /// </summary>
    /// <param name="type">The root type of the getter.</param>
    /// <param name="strRecursivePath">The cache key of the getter.</param>
    /// <returns>A compiled getter.</returns>
    public Func<object, object> CreateGetter(Type type, string strRecursivePath)
    {
        // A member string takes precedence over a member list. The Resolver is built on first use
        // and reused for later compilations.
        if (this.memberString != null)
        {
            // create an help member for recursive path
            if (this.Resolver == null)
            {
                this.Resolver = new PathParser(type, this.memberString);
            }

            return MemberAccessorFactory.CompileGetter<object>(type, this.Resolver);
        }

        if (this.Expression != null)
        {
            Delegate compiled = this.Expression.Compile();
            return obj => compiled.DynamicInvoke(obj);
        }

        // The delegate is compiled from the member chain in array order, starting at the root
        // type.
        if (this.Members != null)
        {
            return MemberAccessorFactory.CompileGetterFromMembers<object>(type, this.Members);
        }

        // Returns null when the accessor has no path, expression or members.
        return null;
    }

    /// <summary>
    /// Compile the setter of the type using the members or string.
    /// </summary>
    /// <param name="type">The root type of the setter</param>
    /// <returns>A compiled setter.</returns>
    internal Action<object, object> CreateSetter(Type type)
    {
        if (this.memberString != null)
        {
            // create an help member for recursive path
            if (this.Resolver == null)
            {
                this.Resolver = new PathParser(type, this.memberString);
            }

            return MemberAccessorFactory.CompileSetter<object>(type, this.Resolver);
        }

        if (this.Members != null)
        {
            return MemberAccessorFactory.CompileSetterFromMembers<object>(type, this.Members);
        }

        return null;
    }

    public override string ToString()
    {
        // The name is computed once and cached. The checks run in the order string, then
        // expression, then members.
        if (this.CachedName == null)
        {
            if (this.memberString != null)
            {
                // The type names are appended directly after the path with no separator. For
                // example, "Name" with types Int32 and String gives
                // "NameSystem.Int32.System.String".
                this.CachedName = this.Types != null
                    ? this.memberString + string.Join(".", this.Types.AsEnumerable())
                    : this.memberString;
            }
            else if (this.Expression != null)
            {
                this.CachedName = this.Expression.ToString();
            }
            else if (this.Members != null)
            {
                this.CachedName = string.Join(".", this.Members.Select(x => x.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }

        return this.CachedName;
    }
}

/// <summary>
/// Every constructor passes an empty member array to the base and then overwrites the relevant
/// field. As a result, Members is never null, and ToString never reaches the error branch.
/// </summary>
internal class TypedMemberAccessor<T0> : MemberAccessor, ITypedMemberAccessor<T0>, ValueAccessor
{
    internal TypedMemberAccessor() : base(new MemberInfo[0])
    {
    }

    /// <summary>
    /// Create an instance of <see cref="TypedMemberAccessor{T0}"/>.
    /// </summary>
    /// <param name="memberString">The path of the member.</param>
    public TypedMemberAccessor(string memberString) : base(new MemberInfo[0])
    {
        this.memberString = memberString;
    }

    /// <summary>
    /// Create an instance of <see cref="TypedMemberAccessor{T0}"/>.
    /// </summary>
    /// <param name="memberString">The path of the member.</param>
    /// <param name="types">The list of type.</param>
    public TypedMemberAccessor(string memberString, IEnumerable<Type> types) : base(new MemberInfo[0])
    {
        this.memberString = memberString;
        this.Types = types.ToArray();
    }

    /// <summary>
    /// Create an instance of <see cref="TypedMemberAccessor{T0}"/>.
    /// </summary>
    /// <param name="memberString">The path of the member.</param>
    /// <param name="types">The list of type.</param>
    public TypedMemberAccessor(string memberString, params Type[] types) : base(new MemberInfo[0])
    {
        this.memberString = memberString;
        this.Types = types;
    }

    /// <summary>
    /// Create an instance of <see cref="TypedMemberAccessor{T0}"/>.
    /// </summary>
    /// <param name="expression">The expression of the member.</param>
    public TypedMemberAccessor(LambdaExpression expression) : base(new MemberInfo[0])
    {
        // Members is still the empty array here. Because Expression is checked before Members in
        // ToString, the name is the expression text.
        this.Expression = expression;
    }

    /// <summary>
    /// Create an instance of <see cref="TypedMemberAccessor{T0}"/>.
    /// </summary>
    /// <param name="member">The member used to generate the path.</param>
    public TypedMemberAccessor(MemberInfo member) : base(new MemberInfo[0])
    {
        this.Members = new[] { member };
    }

    /// <summary>
    /// Create an instance of <see cref="TypedMemberAccessor{T0}"/>.
    /// </summary>
    /// <param name="members">The list of members used to generate the path.</param>
    public TypedMemberAccessor(params MemberInfo[] members) : base(new MemberInfo[0])
    {
        this.Members = members;
    }

    /// <summary>
    /// Create an instance of <see cref="TypedMemberAccessor{T0}"/>.
    /// </summary>
    /// <param name="members">The list of members used to generate the path.</param>
    public TypedMemberAccessor(IEnumerable<MemberInfo> members) : base(new MemberInfo[0])
    {
        this.Members = members.ToArray();
    }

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
        Type type = obj.GetType();

        // cache action if same type
        if (this.Getter == null || this.GetterTargetType != type)
        {
            this.GetterTargetType = type;
            this.Getter = DelegateCache2.getters.GetOrAdd(this.GetTypeCacheKey(type), key => this.CreateGetter(type, key));
        }

        // The cast unboxes, so a value-type result must match T0 exactly. For example, an int
        // member read as long throws.
        return (T0)this.Getter(obj);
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
}

/// <summary>
/// Returns the same value whatever object is passed, so a fixed value can stand in wherever a
/// member accessor is expected.
/// </summary>
internal class ConstantAccessor : MemberAccessor
{
    internal readonly object Value;

    public ConstantAccessor(object value) : base(new MemberInfo[0])
    {
        this.Value = value;
    }

    public override object GetValue(object sender)
    {
        return this.Value;
    }

    /// <summary>
    /// Constants are read-only. Any write attempt throws.
    /// </summary>
    public override void SetValue(object obj, object value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }
}

/// <summary>
/// Reads a column from a data reader, either by name or by a fixed ordinal.
/// </summary>
internal class DataReaderAccessor : MemberAccessor
{
    internal IDataReader reader;
    internal string columnName;
    internal int ordinal;
    internal bool hasOrdinal;

    public DataReaderAccessor(string columnName) : base(new MemberInfo[0])
    {
        this.columnName = columnName;
    }

    /// <summary>
    /// Create an instance of <see cref="DataReaderAccessor"/>.
    /// </summary>
    /// <param name="ordinal"></param>
    public DataReaderAccessor(int ordinal) : base(new MemberInfo[0])
    {
        this.ordinal = ordinal;
        this.hasOrdinal = true;
    }

    /// <summary>
    /// Resolves the ordinal by name when none is known yet, or when a different reader is passed
    /// and a column name exists. This method does not store the reader, so it looks the name up
    /// again on each such call.
    /// </summary>
    public object GetValue(IDataReader reader)
    {
        if (this.hasOrdinal == false || (reader != this.reader && this.columnName != null))
        {
            // GetOrdinal throws if the column is missing from the reader.
            this.ordinal = reader.GetOrdinal(this.columnName);
        }

        return reader[this.ordinal];
    }

    /// <summary>
    /// Stores the reader along with its ordinal, so later calls with the same reader skip the name
    /// lookup. An accessor built from an ordinal keeps that ordinal across all readers.
    /// </summary>
    public int ResolveOrdinal(IDataReader context)
    {
        if (this.hasOrdinal == false || (context != this.reader && this.columnName != null))
        {
            this.reader = context;
            this.ordinal = context.GetOrdinal(this.columnName);
            this.hasOrdinal = true;
        }

        return this.ordinal;
    }

    /// <summary>
    /// The column name or ordinal is returned without being cached. The inherited path, expression
    /// and member naming applies only when neither is set.
    /// </summary>
    public override string ToString()
    {
        if (this.CachedName == null)
        {
            if (this.columnName != null)
            {
                return this.columnName;
            }

            if (this.hasOrdinal)
            {
                return this.ordinal.ToString();
            }

            if (this.memberString != null)
            {
                this.CachedName = this.Types != null
                    ? this.memberString + string.Join(".", this.Types.AsEnumerable())
                    : this.memberString;
            }
            else if (this.Expression != null)
            {
                this.CachedName = this.Expression.ToString();
            }
            else if (this.Members != null)
            {
                this.CachedName = string.Join(".", this.Members.Select(x => x.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }

        return this.CachedName;
    }
}
