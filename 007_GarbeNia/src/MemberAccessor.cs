/*
 * Reads and writes values on objects through a dotted member path, a lambda, or a chain of
 * MemberInfo, with variants that return a fixed value or read a data-reader column. MemberAccessor
 * builds a cache key from the target type and the accessor's text. It then fetches or compiles a
 * getter or setter delegate from shared caches under that key. It also keeps the last delegate
 * with the type it was built for, so repeated calls on objects of that type skip the lookup. Where
 * more than one source is set, Path wins over Lambda and Lambda over Members, in the text, the key
 * and both delegate builders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Returns the stored value whatever object is passed and rejects writes; base() reaches the params
/// MemberInfo constructor with no arguments.
/// </summary>
internal class ConstantAccessor : MemberAccessor
{
    internal readonly object Value;

    public ConstantAccessor(object value) : base()
    {
        this.Value = value;
    }

    public override object GetValue(object sender)
    {
        return this.Value;
    }

    public override void SetValue(object obj, object value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }
}

/// <summary>
/// Reads one column from an IDataReader, either at a fixed ordinal or at the ordinal that a column
/// name maps to in a given reader.
/// </summary>
internal class DataRecordAccessor : MemberAccessor
{
    /// <summary>
    /// Reader the stored ordinal was resolved against; a name-built accessor looks the ordinal up
    /// again whenever a different reader arrives.
    /// </summary>
    internal IDataReader Reader;
    internal string ColumnName;

    internal int Ordinal;
    /// <summary>
    /// Set by the ordinal constructor, and by ResolveOrdinal once a name has been resolved.
    /// </summary>
    internal bool HasOrdinal;

    public DataRecordAccessor(string columnName) : base()
    {
        this.ColumnName = columnName;
    }

    public DataRecordAccessor(int ordinal) : base()
    {
        this.Ordinal = ordinal;
        this.HasOrdinal = true;
    }

    public object GetValue(IDataReader reader)
    {
        var ordinal = this.Ordinal;
        // An ordinal-built accessor has no column name, so it always reads at its given position.
        // A name-built accessor looks the name up on every call until ResolveOrdinal has stored an
        // ordinal for this reader, and this method does not store what it finds.
        if (HasOrdinal == false || (ReferenceEquals(this.Reader, reader) == false && this.ColumnName != null))
        {
            ordinal = reader.GetOrdinal(this.ColumnName);
        }

        return reader[ordinal];
    }

    /// <summary>
    /// Same test as GetValue, but it remembers both the reader and the ordinal. Example: built with
    /// "Id", the first call on reader R finds 2 and stores it. A second call on R returns 2 with no
    /// lookup, and a call on another reader looks the name up again.
    /// </summary>
    public int ResolveOrdinal(IDataReader reader)
    {
        if (HasOrdinal == false || (ReferenceEquals(this.Reader, reader) == false && this.ColumnName != null))
        {
            if (ReferenceEquals(this.Reader, reader) == false)
            {
                this.Reader = reader;
            }

            this.Ordinal = reader.GetOrdinal(this.ColumnName);
            HasOrdinal = true;
        }

        return Ordinal;
    }

    public override string ToString()
    {
        // Column name and ordinal are returned without filling Text; only the path, lambda and
        // member forms are memoized, in the same order as the base RawText.
        if(Text == null)
        {
            if(ColumnName != null)
            {
                return ColumnName;
            }
            else if(HasOrdinal)
            {
                return Ordinal.ToString();
            }
            else if (Path != null)
            {
                Text = PathTypes == null ? Path : Path + string.Join(".", PathTypes.AsEnumerable());
            }
            else if (Lambda != null)
            {
                Text = Lambda.ToString();
            }
            else if (Members != null)
            {
                Text = string.Join(".", Members.Select(x => x.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }

        return Text;
    }
}

/// <summary>
/// Each constructor passes an empty MemberInfo array to the base and then sets one source. Path and
/// Lambda are checked before Members, so that empty array never takes precedence over them.
/// </summary>
internal class TypedMemberAccessor<T0> : MemberAccessor, ITypedAccessor<T0>, ColumnValue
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

    /// <summary>
    /// Uses the same getter cache and key as the untyped GetValue, then casts the object result to
    /// T0; a result of another type makes the cast throw InvalidCastException.
    /// </summary>
    public T0 GetValue(object obj)
    {
        var objectType = obj.GetType();
        if (Getter == null || GetterType != objectType)
        {
            GetterType = objectType;
            Getter = DelegateCaches.GetterCache.GetOrAdd(BuildCacheKey(objectType), (string s) =>
            {
                return CreateGetter(objectType, s);
            });
        }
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

    internal TypedMemberAccessor() : base(new MemberInfo[] { })
    {
    }

    public TypedMemberAccessor(string path) : base(new MemberInfo[] { })
    {
        this.Path = path;
    }

    public TypedMemberAccessor(string path, IEnumerable<Type> types) : base(new MemberInfo[] { })
    {
        this.Path = path;
        this.PathTypes = types.ToArray();
    }

    public TypedMemberAccessor(string path, params Type[] types) : base(new MemberInfo[] { })
    {
        this.Path = path;
        this.PathTypes = types;
    }
    public TypedMemberAccessor(LambdaExpression expression) : base(new MemberInfo[] { })
    {
        this.Lambda = expression;
    }

    public TypedMemberAccessor(MemberInfo property) : base(new MemberInfo[] { })
    {
        this.Members = new [] { property };
    }
    public TypedMemberAccessor(params MemberInfo[] properties) : base(new MemberInfo[] { })
    {
        this.Members = properties;
    }

    public TypedMemberAccessor(IEnumerable<MemberInfo> properties) : base(new MemberInfo[] { })
    {
        this.Members = properties.ToArray();
    }
}

internal class MemberAccessor : ColumnValue
{
    /// <summary>
    /// Built on first need from the type and path at hand, then kept for every later getter and
    /// setter this accessor builds.
    /// </summary>
    internal ProjectionPathBuilder Resolver;
    internal string Path;
    internal Type[] PathTypes;
    internal bool IsCacheable;
    internal LambdaExpression Lambda;
    internal MemberInfo[] Members;
    /// <summary>
    /// Memoized text from RawText; it feeds both the cache key and ToString.
    /// </summary>
    internal string Text;
    /// <summary>
    /// Last compiled getter and the object type it was made for; both are replaced when an object
    /// of another type arrives.
    /// </summary>
    internal Func<object, object> Getter;
    internal Func<object, IEnumerable<object>, object> IndexedGetter;
    internal Type GetterType;
    /// <summary>
    /// Setter counterpart of Getter, with SetterType tracking the type it was built for.
    /// </summary>
    internal Action<object, object> Setter;
    internal Action<object, object, IEnumerable<object>> IndexedSetter;
    internal Type SetterType;
    internal Func<object> ConstantGetter;
    internal Func<IEnumerable<object>, object> ParameterizedGetter;
    internal Action<object> ValueSetter;
    internal Action<object, IEnumerable<object>> ParameterizedSetter;

    /// <summary>
    /// Walks every path segment except the last and creates any null intermediate object, so that a
    /// later path setter finds a parent to write into. For example, "Address.City" creates Address
    /// when it is null and stops before City.
    /// </summary>
    public virtual void InitializePathObjects(object obj)
    {
        PropertyInfo property;
        object value;
        object current = obj;
        if (string.IsNullOrEmpty(Path) == false)
        {
            string[] parts = Path.Split('.');
            // A single-segment path has no intermediate objects to create.
            if (parts.Length == 1)
            {
                return;
            }
            for (int index = 0; index < parts.Length - 1; index++)
            {
                property = current.GetType().GetProperty(parts[index]);
                value = property.GetValue(current, null);
                if (value == null)
                {
                    // Activator.CreateInstance needs a public parameterless constructor on the
                    // property type, and throws MissingMethodException otherwise.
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
    /// Needs a non-null obj, since its runtime type picks the delegate. On a type change, the
    /// delegate comes from the shared cache under BuildCacheKey, so accessors with equal text
    /// reading the same type share one compiled getter.
    /// </summary>
    public virtual object GetValue(object obj)
    {
        var objectType = obj.GetType();
        if(Getter == null || GetterType != objectType)
        {
            GetterType = objectType;
            Getter = DelegateCaches.GetterCache.GetOrAdd(BuildCacheKey(objectType), (string s) =>
            {
                return CreateGetter(objectType, s);
            });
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
    /// Does the same getter preparation as GetValue(object) without invoking the getter, so a later
    /// read on this type finds it ready.
    /// </summary>
    public virtual Type PrepareGetter(object obj)
    {
        var objectType = obj.GetType();
        if (Getter == null || GetterType != objectType)
        {
            GetterType = objectType;
            Getter = DelegateCaches.GetterCache.GetOrAdd(BuildCacheKey(objectType), (string s) =>
            {
                return CreateGetter(objectType, s);
            });
        }

        return null;
    }

    public virtual void SetValue(object value)
    {
        throw new NotImplementedException();
    }
    public virtual void SetValue(object value, IEnumerable<object> parameterValues)
    {
        throw new NotImplementedException();
    }
    public virtual void SetValue(object value, params object[] parameterValues)
    {
        throw new NotImplementedException();
    }
    public virtual void SetValue(object obj, object value)
    {
        // Reader values arrive as DBNull for SQL NULL; mapping them to null lets them be assigned
        // to reference and nullable members.
        if (value == DBNull.Value)
        {
            value = null;
        }

        var objectType = obj.GetType();
        if (Setter == null || SetterType != objectType)
        {
            SetterType = objectType;
            // Uses a cache separate from the getter cache but the same key, so one key can hold
            // both a getter and a setter.
            Setter = DelegateCaches.SetterCache.GetOrAdd(BuildCacheKey(objectType), (string s) =>
            {
                return CreateSetter(objectType);
            });
        }
   
        Setter(obj, value);
    }
    
    
    public virtual void SetValue(object obj, object value, IEnumerable<object> parameterValues)
    {
        throw new NotImplementedException();
    }
    
    public virtual void SetValue(object obj, object value, params object[] parameterValues)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Per-accessor memo of the cache key for each type, so the key string is built once per type.
    /// </summary>
    internal Dictionary<Type, string> TypeNames = new Dictionary<Type, string>();

    public MemberAccessor(string path)
    {
        this.Path = path;
    }

    public MemberAccessor(string path, IEnumerable<Type> types)
    {
        this.Path = path;
        this.PathTypes = types.ToArray();
    }

    public MemberAccessor(string path, params Type[] types)
    {
        this.Path = path;
        this.PathTypes = types;
    }
    public MemberAccessor(LambdaExpression expression)
    {
        this.Lambda = expression;
    }

    public MemberAccessor(params MemberInfo[] properties)
    {
        this.Members = properties;
    }

    public MemberAccessor(IEnumerable<MemberInfo> properties)
    {
        this.Members = properties.ToArray();
    }

    public bool IsKey { get; set; }
    public int Size { get; set; }
    public bool IsGeography { get; set; }
    public bool CanCache { get { return IsCacheable; } }

    /// <summary>
    /// Example: a path accessor "Address.City" on a type whose hash code is 123 yields
    /// "123;&lt;assembly-qualified name&gt;;Address.City". FullName stands in only when
    /// AssemblyQualifiedName is null or empty.
    /// </summary>
    public string BuildCacheKey(Type type)
    {
        if (TypeNames.ContainsKey(type) == false)
        {
            // The raw text keeps the case-insensitive prefix, so "(?i:)name" and "name" get
            // separate getters.
            var key = RawText();
            string tableName;

            if (string.IsNullOrEmpty(type.AssemblyQualifiedName))
            {
                tableName = type.FullName;
            }
            else
            {
                tableName = type.AssemblyQualifiedName;
            }

            var value = string.Concat(type.GetHashCode(), ";", tableName, ";", key);
            TypeNames.Add(type, value);
        }
        return TypeNames[type];
    }

    public string ToDisplayString()
    {
        return ToString();
    }

    /// <summary>
    /// A path compiles through ProjectionPathBuilder and a member chain through
    /// ExpressionAccessors. With none of the three sources set, the result is null.
    /// </summary>
    public Func<object, object> CreateGetter(Type type, string propertyName)
    {
        if (Path != null)
        {
            if (Resolver == null)
            {
                Resolver = new ProjectionPathBuilder(type, Path);
            }

            return ExpressionAccessors.CreateGetter<object>(type, Resolver);
        }
        else if (Lambda != null)
        {
            var instance = Expression.Parameter(typeof(object));
            // Converts the incoming object to the lambda's parameter type and invokes the lambda
            // on it. The outer Convert then boxes value-type results, so x => x.Age still fits
            // Func<object, object>.
            var body = Expression.Invoke(Lambda, Expression.Convert(instance, Lambda.Parameters[0].Type));
            return Expression.Lambda<Func<object, object>>(Expression.Convert(body, typeof(object)), instance).Compile();
        }
        else if (Members != null)
        {
            return ExpressionAccessors.CreateMemberGetter<object>(type, Members);
        }

        return null;
    }

    internal Action<object, object> CreateSetter(Type type)
    {
        if (Path != null)
        {
            if (Resolver == null)
            {
                Resolver = new ProjectionPathBuilder(type, Path);
            }

            return ExpressionAccessors.CreateSetter<object>(type, Resolver);
        }
        else if (Lambda != null)
        {
            // Reuses the lambda's own parameter as a block variable, so the references to it
            // inside Lambda.Body bind to the converted instance. The body must be assignable, such
            // as x => x.Name, or Expression.Assign throws ArgumentException.
            var target = Lambda.Parameters[0];
            var instance = Expression.Parameter(typeof(object));
            var value = Expression.Parameter(typeof(object));
            var body = Expression.Block(new[] { target },
                Expression.Assign(target, Expression.Convert(instance, target.Type)),
                Expression.Assign(Lambda.Body, Expression.Convert(value, Lambda.Body.Type)));
            return Expression.Lambda<Action<object, object>>(body, instance, value).Compile();
        }
        else if (Members != null)
        {
            return ExpressionAccessors.CreateMemberSetter<object>(type, Members);
        }

        return null;
    }

    /// <summary>
    /// The member path, without the case-insensitive prefix a source name may carry ("(?i:)Name"
    /// reads as "Name"), so accessors compare by the names the options use.
    /// </summary>
    public override string ToString()
    {
        var text = RawText();
        return text.StartsWith(GarbeNia.Internal.Accessors.AccessorHelper.CaseInsensitivePrefix, StringComparison.Ordinal)
            ? text.Substring(GarbeNia.Internal.Accessors.AccessorHelper.CaseInsensitivePrefix.Length)
            : text;
    }

    /// <summary>
    /// Builds the memoized text from the first source set. Path types are appended straight after
    /// the path, so "Items" with int and string reads "ItemsSystem.Int32.System.String". The text
    /// keeps any case-insensitive prefix, unlike ToString.
    /// </summary>
    private string RawText()
    {
        if (Text == null)
        {
            if (Path != null)
            {
                Text = PathTypes == null ? Path : Path + string.Join(".", PathTypes.AsEnumerable());
            }
            else if (Lambda != null)
            {
                Text = Lambda.ToString();
            }
            else if (Members != null)
            {
                Text = string.Join(".", Members.Select(x => x.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }

        return Text;
    }
}
