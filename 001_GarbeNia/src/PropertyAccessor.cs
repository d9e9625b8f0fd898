using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

/// <summary>
/// A path of members ("Address.City") read on an object. Built from member infos, or from a name
/// that is resolved on the first object's type. Dictionary items (ExpandoObject) are read by key.
/// </summary>
internal class PropertyAccessor : ColumnBinding
{
    /// <summary>The members along the path; null until a name is resolved on a type.</summary>
    internal MemberInfo[] Members;

    private readonly string path;

    private Type resolvedType;

    public PropertyAccessor(string path)
    {
        this.path = path;
    }

    public PropertyAccessor(IEnumerable<MemberInfo> members)
    {
        Members = members.ToArray();
        path = string.Join(".", Members.Select(x => x.Name));
    }

    /// <summary>The path, members joined by dots.</summary>
    internal string Name => path;

    /// <summary>Resolves a name-built path on the item's type.</summary>
    internal void Initialize(object item)
    {
        if (item == null || item is IDictionary<string, object>)
        {
            return;
        }

        var type = item.GetType();

        if (Members != null && resolvedType == type)
        {
            return;
        }

        if (Members != null && resolvedType == null && Members[0].DeclaringType.IsAssignableFrom(type))
        {
            resolvedType = type;
            return;
        }

        var members = new List<MemberInfo>();
        var current = type;

        foreach (var part in path.Split('.'))
        {
            var member = (MemberInfo)current.GetProperty(part, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                         ?? current.GetField(part, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (member == null)
            {
                throw new Exception($"Oops! The member '{part}' of the path '{path}' cannot be found on the type '{current.FullName}'.");
            }

            members.Add(member);
            current = member is PropertyInfo property ? property.PropertyType : ((FieldInfo)member).FieldType;
        }

        Members = members.ToArray();
        resolvedType = type;
    }

    internal override object GetValue(object item)
    {
        if (item is IDictionary<string, object> dictionary)
        {
            return dictionary.TryGetValue(path, out var dictionaryValue) ? dictionaryValue : null;
        }

        Initialize(item);

        var value = item;

        foreach (var member in Members)
        {
            if (value == null)
            {
                return null;
            }

            value = member is PropertyInfo property ? property.GetValue(value) : ((FieldInfo)member).GetValue(value);
        }

        return value;
    }

    internal override void SetValue(object item, object value)
    {
        if (item is IDictionary<string, object> dictionary)
        {
            dictionary[path] = value;
            return;
        }

        Initialize(item);

        var owner = item;

        for (int i = 0; i < Members.Length - 1; i++)
        {
            owner = Members[i] is PropertyInfo property ? property.GetValue(owner) : ((FieldInfo)Members[i]).GetValue(owner);
        }

        var last = Members[Members.Length - 1];
        var type = last is PropertyInfo lastProperty ? lastProperty.PropertyType : ((FieldInfo)last).FieldType;

        if (value == DBNull.Value)
        {
            value = null;
        }

        // Values read back from the database may come as another numeric type than the member's.
        if (value != null && !type.IsInstanceOfType(value))
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            value = target.IsEnum ? Enum.ToObject(target, value) : target == typeof(Guid) ? new Guid(value.ToString()) : Convert.ChangeType(value, target);
        }

        if (last is PropertyInfo setProperty)
        {
            setProperty.SetValue(owner, value);
        }
        else
        {
            ((FieldInfo)last).SetValue(owner, value);
        }
    }

    public override string ToString()
    {
        return path;
    }

    /// <summary>Two accessors are the same column when they read the same path.</summary>
    public override bool Equals(object obj)
    {
        return obj is PropertyAccessor other && other.path == path;
    }

    public override int GetHashCode()
    {
        return path.GetHashCode();
    }

    public static bool operator ==(PropertyAccessor left, PropertyAccessor right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public static bool operator !=(PropertyAccessor left, PropertyAccessor right)
    {
        return !(left == right);
    }
}
