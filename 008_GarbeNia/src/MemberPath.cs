/*
 * Walks a chain of reflected properties and fields from a root object to read or write the value
 * at its end. Reads follow every member in order, while writes follow all but the last member to
 * reach the owning object and then assign through the last one. The constructors fill Members and
 * LastMember, and GetValue, SetValue and ToString read Members.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

internal class MemberPath
{
    #region Constructors and Destructors

    /// <summary>
    /// The chained constructor runs first with the final member, so [Address, City] gives
    /// LastMember City; an empty collection yields null there, and Members is still replaced by the
    /// given collection.
    /// </summary>
    public MemberPath(ReadOnlyCollection<MemberInfo> members) : this(members.LastOrDefault())
    {
        this.Members = members;
    }

    public MemberPath(MemberInfo member)
    {
        // With a null member both properties are left null.
        if (member != null)
        {
            this.Members = new ReadOnlyCollection<MemberInfo>(new[] { member });
            this.LastMember = member;
        }
    }

    #endregion

    #region Public Properties

    public ReadOnlyCollection<MemberInfo> Members { get; internal set; }

    public MemberInfo LastMember { get; set; }

    #endregion

    #region Public Methods and Operators

    public object GetValue(object obj)
    {
        object value = obj;

        // Members that are neither properties nor fields leave value unchanged, and an empty chain
        // returns obj itself.
        foreach (MemberInfo memberInfo in this.Members)
        {
            if (memberInfo is PropertyInfo)
            {
                value = (memberInfo as PropertyInfo).GetValue(value, null);
            }
            else if (memberInfo is FieldInfo)
            {
                value = (memberInfo as FieldInfo).GetValue(value);
            }
        }

        return value;
    }

    public T GetValue<T>(object obj)
    {
        object value = obj;

        foreach (MemberInfo memberInfo in this.Members)
        {
            if (memberInfo is PropertyInfo)
            {
                value = (memberInfo as PropertyInfo).GetValue(value, null);
            }
            else if (memberInfo is FieldInfo)
            {
                value = (memberInfo as FieldInfo).GetValue(value);
            }
        }

        // The cast fails at runtime when the final value is not a T.
        return (T)value;
    }

    public void SetValue(object obj, object value)
    {
        int i = 0;
        foreach (MemberInfo memberInfo in this.Members)
        {
            // For [Address, City], step 0 replaces obj with its Address and step 1 sets City on
            // that Address.
            if (i != this.Members.Count - 1)
            {
                if (memberInfo is PropertyInfo)
                {
                    obj = (memberInfo as PropertyInfo).GetValue(obj, null);
                }
                else if (memberInfo is FieldInfo)
                {
                    obj = (memberInfo as FieldInfo).GetValue(obj);
                }
            }
            else
            {
                if (memberInfo is PropertyInfo)
                {
                    (memberInfo as PropertyInfo).SetValue(obj, value, null);
                }
                else if (memberInfo is FieldInfo)
                {
                    (memberInfo as FieldInfo).SetValue(obj, value);
                }
            }

            i++;
        }
    }

    public override string ToString()
    {
        // [Address, City] gives "Address.City".
        return string.Join(".", this.Members.Select(i => i.Name).ToArray());
    }

    #endregion
}
