/*
 * Collects every type from the given assemblies, falling back to the non-null partial type list
 * when an assembly's types cannot all load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal static class AssemblyTypeLoader
{
	public static List<Type> GetLoadableTypes(IEnumerable<Assembly> x)
	{
		var assemblyList = new List<Type>();
		foreach (var a in x)
		{
			try
			{
				assemblyList.AddRange(a.GetTypes().ToList());
			}
			catch (ReflectionTypeLoadException e)
			{
				assemblyList.AddRange(e.Types.Where(i => i != null).ToList());
			}
		}

		return assemblyList;
	}

}
