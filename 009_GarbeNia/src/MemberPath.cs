/*
 * Reads and writes a value reached by following a chain of property or field members from a root
 * object, using reflection. Each member's value becomes the object the next member is read from.
 * Setting walks the same chain but assigns on the last member instead of reading it. The chain
 * also renders as a dotted name.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

internal class MemberPath
{
    public MemberPath(ReadOnlyCollection<MemberInfo> pathMembers)
    {
        Members = pathMembers;
        // An empty path leaves LastMember null.
        LastMember = pathMembers.LastOrDefault();
    }

    public MemberPath(MemberInfo member)
    {
        if (member != null)
        {
            Members = new ReadOnlyCollection<MemberInfo>(new[] { member });
            LastMember = member;
        }
    }

    public ReadOnlyCollection<MemberInfo> Members { get; internal set; }

    public MemberInfo LastMember { get; set; }

    public object GetValue(object obj)
    {
        var value = obj;
        // Members that are neither properties nor fields leave the current value unchanged.
        foreach (var memberInfo in Members)
        {
            if (memberInfo is PropertyInfo)
                value = (memberInfo as PropertyInfo).GetValue(value, null);
            else if (memberInfo is FieldInfo)
                value = (memberInfo as FieldInfo).GetValue(value);
        }
        return value;
    }

    public T GetValue<T>(object obj)
    {
        var value = obj;
        foreach (var memberInfo in Members)
        {
            if (memberInfo is PropertyInfo)
                value = (memberInfo as PropertyInfo).GetValue(value, null);
            else if (memberInfo is FieldInfo)
                value = (memberInfo as FieldInfo).GetValue(value);
        }
        // The cast throws when the final value is not a T.
        return (T)value;
    }

    public void SetValue(object obj, object value)
    {
        // For members [A, B] and value 5, step 0 replaces obj with obj.A, then step 1 assigns 5 to
        // B on that object.
        for (var i = 0; i < Members.Count; i++)
        {
            var memberInfo = Members[i];
            if (memberInfo is PropertyInfo)
            {
                if (i == Members.Count - 1)
                    (memberInfo as PropertyInfo).SetValue(obj, value, null);
                else
                    obj = (memberInfo as PropertyInfo).GetValue(obj, null);
            }
            else if (memberInfo is FieldInfo)
            {
                if (i == Members.Count - 1)
                    (memberInfo as FieldInfo).SetValue(obj, value);
                else
                    obj = (memberInfo as FieldInfo).GetValue(obj);
            }
        }
    }

    public override string ToString()
    {
        // Members A then B give "A.B".
        return String.Join(".", Members.Select(x => x.Name).ToArray());
    }
}
