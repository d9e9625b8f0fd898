/*
 * Compiles and caches delegates that read or write a member of an object, found by a dotted
 * property path or a chain of MemberInfo, and also serves fixed values and data reader columns
 * through the same accessor shape. MemberAccessor builds a getter or setter with
 * ExpressionAccessors the first time it meets a runtime type and stores it in the shared
 * DelegateCache under a key from BuildCacheKey. That key joins the type's hash and name with the
 * accessor's ToString text, so accessors with the same description on the same type share one
 * delegate. Each instance also keeps its last delegate and the type it was built for, so repeated
 * calls on one type skip the shared lookup. TypedMemberAccessor casts the getter's result to T0,
 * ConstantAccessor returns a stored value, and DataReaderAccessor reads a column by name or
 * ordinal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// The target is named by Path, Expression or Members; ToString checks them in that order, and
    /// the getter and setter builders use only Path or Members.
    /// </summary>
    internal class MemberAccessor : Accessor
    {
        /// <summary>
        /// Created once, from the type passed to the first CreateGetter or CreateSetter call, and
        /// reused by every later call on this instance.
        /// </summary>
        internal ColumnPathParser PathResolver;

        internal string Path;

        internal Type[] ParameterTypes;

        internal bool IsComputedValue;

        internal LambdaExpression Expression;

        internal MemberInfo[] Members;

        /// <summary>
        /// Holds the ToString result after its first call; BuildCacheKey puts this text into every
        /// cache key.
        /// </summary>
        internal string CachedName;

        /// <summary>
        /// Paired with LastGetterType: the delegate is reused while calls keep passing objects of
        /// that exact runtime type.
        /// </summary>
        internal Func<object, object> Getter;

        internal Func<object, IEnumerable<object>, object> ParameterizedGetter;

        internal Type LastGetterType;

        internal Action<object, object> Setter;

        internal Action<object, object, IEnumerable<object>> ObjectParameterizedSetter;

        internal Type LastSetterType;

        internal Func<object> NoArgGetter;

        internal Func<IEnumerable<object>, object> EnumerableGetter;

        internal Action<object> ValueSetter;

        internal Action<object, IEnumerable<object>> ParameterizedSetter;

        /// <summary>
        /// Per-instance map from runtime type to its built key, so the key string is concatenated
        /// once per type.
        /// </summary>
        internal Dictionary<Type, string> NameCache = new Dictionary<Type, string>();

        bool isOptional;

        int precision;

        bool isGeography;

        /// <summary>
        /// Walks every path segment except the last, creating any null intermediate object, so a
        /// setter for the final member has a parent to write into. For Path "A.B.C" it makes sure
        /// obj.A and obj.A.B are not null and leaves C alone; a one-segment path returns at once.
        /// </summary>
        public virtual void EnsureParentInstances(object obj)
        {
            object current = obj;

            if (!string.IsNullOrEmpty(Path))
            {
                string[] parts = Path.Split(new char[] { '.' });

                if (parts.Length == 1)
                    return;

                for (int index = 0; index < parts.Length - 1; index++)
                {
                    // A segment name with no matching public property makes GetProperty return
                    // null, and the next line then throws a NullReferenceException.
                    PropertyInfo property = current.GetType().GetProperty(parts[index]);

                    object value = property.GetValue(current, null);

                    if (value == null)
                    {
                        // Activator needs a public parameterless constructor on the property type,
                        // or this throws.
                        value = System.Activator.CreateInstance(property.PropertyType);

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
        /// obj.GetType() throws on a null obj. The factory lambda runs only when DelegateCache has
        /// no entry for the key. For example, two calls with an Order reuse Getter directly, and a
        /// later call with a type derived from Order builds or fetches a different key.
        /// </summary>
        public virtual object GetValue(object obj)
        {
            Type type = obj.GetType();

            if (Getter == null || type != LastGetterType)
            {
                LastGetterType = type;

                Getter = DelegateCache.GetterCache.GetOrAdd(BuildCacheKey(type), new Func<string, Func<object, object>>(key => CreateGetter(type, key)));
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

        public virtual Type GetPropertyType(object obj)
        {
            Type type = obj.GetType();

            if (Getter == null || type != LastGetterType)
            {
                LastGetterType = type;

                Getter = DelegateCache.GetterCache.GetOrAdd(BuildCacheKey(type), new Func<string, Func<object, object>>(key => CreateGetter(type, key)));
            }

            return null;
        }

        public virtual void SetValue(object obj, object value)
        {
            Type type = obj.GetType();

            // A database null becomes a real null, so the compiled setter gets null rather than a
            // DBNull instance that a typed member could not take.
            if (value == System.DBNull.Value)
            {
                value = null;
            }

            if (Setter == null || type != LastSetterType)
            {
                LastSetterType = type;

                // Setters live in a separate SetterCache, so a getter and a setter built from the
                // same key do not overwrite each other.
                Setter = DelegateCache.SetterCache.GetOrAdd(BuildCacheKey(type), new Func<string, Action<object, object>>(key => CreateSetter(type)));
            }

            Setter(obj, value);
        }

        public MemberAccessor(string path)
        {
            Path = path;
        }

        public MemberAccessor(string path, IEnumerable<Type> parameterTypes)
        {
            Path = path;
            ParameterTypes = parameterTypes.ToArray();
        }

        public MemberAccessor(string path, params Type[] parameterTypes)
        {
            Path = path;
            ParameterTypes = parameterTypes;
        }

        public MemberAccessor(LambdaExpression expression)
        {
            Expression = expression;
        }

        public MemberAccessor(params MemberInfo[] members)
        {
            Members = members;
        }

        public MemberAccessor(IEnumerable<MemberInfo> members)
        {
            Members = members.ToArray();
        }

        public bool IsOptional
        {
            get
            {
                return isOptional;
            }

            set
            {
                isOptional = value;
            }
        }

        public int Precision
        {
            get
            {
                return precision;
            }

            set
            {
                precision = value;
            }
        }

        public bool IsGeography
        {
            get
            {
                return isGeography;
            }

            set
            {
                isGeography = value;
            }
        }

        public bool IsComputed
        {
            get
            {
                return IsComputedValue;
            }
        }

        /// <summary>
        /// The key has the form "hash;typeName;description", for example "&lt;hash&gt;;MyApp.Order,
        /// MyApp, ...;Customer.Name" for Path "Customer.Name". FullName is used when
        /// AssemblyQualifiedName is null or empty. ToString throws here if none of Path, Expression
        /// or Members is set.
        /// </summary>
        public string BuildCacheKey(Type type)
        {
            if (!NameCache.ContainsKey(type))
            {
                var description = this.ToString();

                string typeName =

                    (!string.IsNullOrEmpty(type.AssemblyQualifiedName)
                    ? type.AssemblyQualifiedName
                    : type.FullName);

                // The type's hash comes first, so two types whose name and description match still
                // get separate keys unless their hashes match too.
                string key = string.Concat(type.GetHashCode(), ";", typeName, ";", description);

                NameCache.Add(type, key);
            }

            return NameCache[type];
        }

        public string ToDisplayString()
        {
            return this.ToString();
        }

        /// <summary>
        /// Path takes precedence over Members. If neither is set, null is returned and GetValue
        /// would then call a null delegate. The key argument is not used.
        /// </summary>
        public Func<object, object> CreateGetter(Type type, string key)
        {
            if (Path != null)
            {
                if (PathResolver == null)
                {
                    PathResolver = new ColumnPathParser(type, Path);
                }

                return ExpressionAccessors.CreateTypedGetter<object>(type, PathResolver);
            }

            if (Members != null)
            {
                return ExpressionAccessors.CreateMemberGetter2<object>(type, Members);
            }

            return null;
        }

        internal Action<object, object> CreateSetter(Type type)
        {
            if (Path != null)
            {
                if (PathResolver == null)
                {
                    PathResolver = new ColumnPathParser(type, Path);
                }

                return ExpressionAccessors.CreateTypedSetter<object>(type, PathResolver);
            }

            if (Members != null)
            {
                return ExpressionAccessors.CreateMemberSetter2<object>(type, Members);
            }

            return null;
        }

        public override string ToString()
        {
            if (CachedName == null)
            {
                if (Path != null)
                {
                    // The parameter type names are joined with '.' and added directly after Path
                    // with no separator: Path "Items" with Int32 and String gives
                    // "ItemsSystem.Int32.System.String".
                    CachedName = (ParameterTypes == null ? Path : Path + string.Join<Type>(".", ParameterTypes.AsEnumerable<Type>()));
                }
                else if (Expression != null)
                {
                    CachedName = Expression.ToString();
                }
                else if (Members != null)
                {
                    CachedName = string.Join(".", Members.Select(member => member.Name));
                }
                else
                {
                    throw new Exception("An unknow error occured.");
                }
            }

            return CachedName;
        }
    }

    /// <summary>
    /// Every constructor first passes an empty MemberInfo array to the base and then sets its own
    /// fields. Members is therefore never null, though the Path and Expression branches still come
    /// first in ToString and in the builders.
    /// </summary>
    internal class TypedMemberAccessor<T0> : MemberAccessor, ITypedAccessor<T0>, Accessor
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
            Type type = obj.GetType();

            if (Getter == null || type != LastGetterType)
            {
                LastGetterType = type;

                Getter = DelegateCache.GetterCache.GetOrAdd(BuildCacheKey(type), new Func<string, Func<object, object>>(key => CreateGetter(type, key)));
            }

            // Unboxing cast: a null result with a value-type T0 throws NullReferenceException, and
            // a value of another type throws InvalidCastException.
            return ((T0)(Getter(obj)));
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

        internal TypedMemberAccessor() : base(new MemberInfo[0])
        {}

        public TypedMemberAccessor(string path) : base(new MemberInfo[0])
        {
            Path = path;
        }

        public TypedMemberAccessor(string path, IEnumerable<Type> parameterTypes) : base(new MemberInfo[0])
        {
            Path = path;
            ParameterTypes = parameterTypes.ToArray();
        }

        public TypedMemberAccessor(string path, params Type[] parameterTypes) : base(new MemberInfo[0])
        {
            Path = path;
            ParameterTypes = parameterTypes;
        }

        public TypedMemberAccessor(LambdaExpression expression) : base(new MemberInfo[0])
        {
            Expression = expression;
        }

        /// <summary>
        /// Wraps a single member in a one-element chain, so ToString gives just that member's name.
        /// </summary>
        public TypedMemberAccessor(MemberInfo member) : base(new MemberInfo[0])
        {
            Members = new MemberInfo[] { member };
        }

        public TypedMemberAccessor(params MemberInfo[] members) : base(new MemberInfo[0])
        {
            Members = members;
        }

        public TypedMemberAccessor(IEnumerable<MemberInfo> members) : base(new MemberInfo[0])
        {
            Members = members.ToArray();
        }
    }

    /// <summary>
    /// Holds a fixed value. No delegate is built or cached, and writes are rejected.
    /// </summary>
    internal class ConstantAccessor : MemberAccessor
    {
        internal readonly object Value;

        public ConstantAccessor(object value) : base(new MemberInfo[0])
        {
            Value = value;
        }

        /// <summary>
        /// The argument is ignored, so every call returns the same stored object, null included.
        /// </summary>
        public override object GetValue(object sender)
        {
            return Value;
        }

        public override void SetValue(object obj, object value)
        {
            throw new Exception("Cannot set value to a constant variable.");
        }
    }

    /// <summary>
    /// Reads a column from an IDataReader. Reader records which reader Ordinal was resolved
    /// against, so a name-based accessor can detect a new reader and look the name up again.
    /// </summary>
    internal class DataReaderAccessor : MemberAccessor
    {
        internal IDataReader Reader;

        internal string ColumnName;

        internal int Ordinal;

        internal bool HasResolvedOrdinal;

        public DataReaderAccessor(string columnName) : base(new MemberInfo[0])
        {
            ColumnName = columnName;
        }

        /// <summary>
        /// With an ordinal and no column name, the same index is used for any reader passed in.
        /// </summary>
        public DataReaderAccessor(int ordinal) : base(new MemberInfo[0])
        {
            Ordinal = ordinal;
            HasResolvedOrdinal = true;
        }

        /// <summary>
        /// The stored Ordinal is used only if it was resolved and either the reader matches or
        /// there is no column name. Otherwise the name is looked up on every call and the result is
        /// not saved. For example, with name "Id", each call does a GetOrdinal until
        /// ResolveOrdinal(r1) runs; after that, calls with r1 use the stored ordinal and calls with
        /// r2 look it up again.
        /// </summary>
        public object GetValue(IDataReader reader)
        {
            var ordinal = Ordinal;
            if (!HasResolvedOrdinal || (Reader != reader && ColumnName != null))
            {
                ordinal = reader.GetOrdinal(ColumnName);
            }

            return ((IDataRecord)(reader))[ordinal];
        }

        /// <summary>
        /// Unlike GetValue, this stores the looked-up ordinal together with the reader, so later
        /// GetValue calls on that same reader skip GetOrdinal.
        /// </summary>
        public int ResolveOrdinal(IDataReader reader)
        {
            if (HasResolvedOrdinal && (Reader == reader || ColumnName == null))
            {
                return Ordinal;
            }

            Reader = reader;

            Ordinal = reader.GetOrdinal(ColumnName);

            HasResolvedOrdinal = true;

            return Ordinal;
        }

        /// <summary>
        /// Each constructor sets either ColumnName or HasResolvedOrdinal, so one of the first two
        /// returns applies. Those returns skip CachedName, and the name or ordinal text is rebuilt
        /// on each call.
        /// </summary>
        public override string ToString()
        {
            if (CachedName == null)
            {
                if (ColumnName != null)
                {
                    return ColumnName;
                }

                if (HasResolvedOrdinal)
                {
                    // A resolved ordinal from a name-based accessor is never reached here, because
                    // the ColumnName check above returns first.
                    return Ordinal.ToString();
                }

                if (Path != null)
                {
                    CachedName = (ParameterTypes == null ? Path : Path + string.Join<Type>(".", ParameterTypes.AsEnumerable<Type>()));
                }
                else if (Expression != null)
                {
                    CachedName = Expression.ToString();
                }
                else if (Members != null)
                {
                    CachedName = string.Join(".", Members.Select(member => member.Name));
                }
                else
                {
                    throw new Exception("An unknow error occured.");
                }
            }

            return CachedName;
        }
    }
}
