/*
 * Reads or writes the value at the end of a chain of properties and fields by reflection, starting
 * from a root object, with each member applied to the previous member's result.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

internal class MemberPath
{
	public ReadOnlyCollection<MemberInfo> Members { get; internal set; }

	public MemberInfo Last { get; set; }

	public MemberPath(ReadOnlyCollection<MemberInfo> memberInfos)
	{
		Members = memberInfos;
		// Last is null when the collection is empty.
		Last = memberInfos.LastOrDefault();
	}

	public MemberPath(MemberInfo memberInfo)
	{
		// A null member leaves both Members and Last null.
		if (memberInfo != null)
		{
			Members = new ReadOnlyCollection<MemberInfo>(new[] { memberInfo });
			Last = memberInfo;
		}
	}

	public object GetValue(object obj)
	{
		var result = obj;
		foreach (var mi in Members)
		{
			// A member that is neither a property nor a field leaves the current value unchanged.
			if (mi is PropertyInfo)
				result = (mi as PropertyInfo).GetValue(result, null);
			else if (mi is FieldInfo)
				result = (mi as FieldInfo).GetValue(result);
		}
		return result;
	}

	public T GetValue<T>(object obj)
	{
		var result = obj;
		foreach (var mi in Members)
		{
			if (mi is PropertyInfo)
				result = (mi as PropertyInfo).GetValue(result, null);
			else if (mi is FieldInfo)
				result = (mi as FieldInfo).GetValue(result);
		}
		return (T)result;
	}

	public void SetValue(object obj, object value)
	{
		for (int i = 0; i < Members.Count; i++)
		{
			var mi = Members[i];
			// Members before the last are only read, to reach the owning object; only the last
			// member is assigned, on that owner.
			if (i == Members.Count - 1)
			{
				if (mi is PropertyInfo)
					(mi as PropertyInfo).SetValue(obj, value, null);
				else if (mi is FieldInfo)
					(mi as FieldInfo).SetValue(obj, value);
			}
			else
			{
				if (mi is PropertyInfo)
					obj = (mi as PropertyInfo).GetValue(obj, null);
				else if (mi is FieldInfo)
					obj = (mi as FieldInfo).GetValue(obj);
			}
		}
	}

	public override string ToString()
	{
		string s = ".";
		// For a path Address then City, this gives "Address.City".
		return string.Join(s, Members.Select(o => o.Name).ToArray());
	}
}
