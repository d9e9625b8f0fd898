// Stand-in for Entity Framework 5's EdmxWriter. This stand-in's contexts are all Database-First, for which
// EF5 writes no EDMX: it answers with EF5's own NotSupportedException, after which 009_GarbeNia reads the
// model from the csdl/ssdl/msl resources.
using System.Xml;

namespace System.Data.Entity.Infrastructure
{
    public static class EdmxWriter
    {
        public static void WriteEdmx(DbContext context, XmlWriter writer)
        {
            throw new NotSupportedException("Creating a DbModelBuilder or writing the EDMX from a DbContext created using Database First or Model First is not supported. EDMX can only be obtained from a Code First DbContext created without using an existing DbCompiledModel.");
        }
    }
}
