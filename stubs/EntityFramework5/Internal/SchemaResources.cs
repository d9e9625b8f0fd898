// Mono's System.Data.Entity ships without the XSD and CSDL resources it reads to load a model. They are
// served at run time from the same-named resources of Entity Framework 6.4.4's EntityFramework.dll,
// copied beside this stand-in as EntityFramework6.Resources.dll.
using System.IO;
using System.Reflection;

namespace System.Data.Entity.Internal
{
    internal static class SchemaResources
    {
        private static Assembly _resources;

        internal static void Register()
        {
            AppDomain.CurrentDomain.ResourceResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            if (e.RequestingAssembly != typeof(Objects.ObjectContext).Assembly || !e.Name.StartsWith("System.Data.Resources.", StringComparison.Ordinal))
            {
                return null;
            }
            if (_resources == null)
            {
                var path = Path.Combine(Path.GetDirectoryName(typeof(SchemaResources).Assembly.Location), "EntityFramework6.Resources.dll");
                _resources = Assembly.Load(File.ReadAllBytes(path));
            }
            return _resources.GetManifestResourceInfo(e.Name) != null ? _resources : null;
        }
    }
}
