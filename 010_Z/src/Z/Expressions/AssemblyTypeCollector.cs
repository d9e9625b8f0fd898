using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Z.Expressions
{
    /// <summary>
    /// The public types of several assemblies, for the registrations that scan every loaded assembly.
    /// </summary>
    internal static class AssemblyTypeCollector
    {
        /// <summary>
        /// An assembly whose types cannot all be loaded gives the types that could.
        /// </summary>
        internal static List<Type> CollectTypes(IEnumerable<Assembly> assemblies)
        {
            var types = new List<Type>();

            foreach (var assembly in assemblies)
            {
                Type[] assemblyTypes;
                try
                {
                    assemblyTypes = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    assemblyTypes = ex.Types.Where(x => x != null).ToArray();
                }

                types.AddRange(assemblyTypes.Where(x => x.IsPublic));
            }

            return types;
        }
    }
}
