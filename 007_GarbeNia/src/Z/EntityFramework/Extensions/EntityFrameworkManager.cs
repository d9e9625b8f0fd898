using System;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Spatial;
using System.Reflection;
using System.Xml.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions.Shared.BatchSaveChanges;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// The global settings and hooks of the Entity Framework bulk extensions, and the conversion of
    /// the spatial and hierarchy values that SQL Server takes through its own SQL types.
    /// </summary>
    public static class EntityFrameworkManager
    {
        #region Settings

        /// <summary>Applied to each bulk operation the extensions create, before the caller's own settings.</summary>
        public static Action<BulkOperation> BulkOperationBuilder { get; set; }

        public static Action<BatchSaveChangesOptions> BatchSaveChangesOptionsFactory { get; set; }

        public static CustomProvider CustomProvider { get; set; }

        /// <summary>The model (Database-First) name when it can't be found from the context.</summary>
        public static string ModelName { get; set; }
        public static Func<DbContext, string> ModelNameFactory { get; set; }

        /// <summary>Gives the EDMX of a context instead of writing it from the context.</summary>
        public static Func<DbContext, XDocument> ModelEdmxFactory { get; set; }

        public static bool DefaultEntityFrameworkPropagationValue { get; set; } = true;
        public static bool DisableBulkCommandBatch { get; set; }
        public static bool ForceDatabaseFirst { get; set; }
        public static bool ForceSelectOutput { get; set; }
        public static bool PreserveCommandOrder { get; set; }
        public static bool PreserveTopologicalSortOrder { get; set; }
        public static bool TmpForceDatabaseFirstSingleModel { get; set; }
        public static bool TmpStoredModelEdmx { get; set; }
        public static string TmpModelEdmx { get; set; }
        public static bool UseMySqlEntityFrameworkPropagation { get; set; }
        public static bool UseToListMemoryOptimized { get; set; }

        public static Action<string> LogUniqueIndexIssue { get; set; }

        /// <summary>Give the data source a bulk save changes writes for its added, modified and deleted rows.</summary>
        public static Func<DataTable, object> SetDataSourceAddedAction { get; set; }
        public static Func<DataTable, object> SetDataSourceModifiedAction { get; set; }
        public static Func<DataTable, object> SetDataSourceDeletedAction { get; set; }

        public static Action<DbContext> PreBulkSaveChanges { get; set; }
        public static Action<DbContext> PostBulkSaveChanges { get; set; }
        public static Action<DbContext> PostBatchSaveChanges { get; set; }

        #endregion

        #region SQL Server types

        private static Type GetSqlType(string name)
        {
            return Type.GetType("Microsoft.SqlServer.Types." + name + ", Microsoft.SqlServer.Types");
        }

        /// <summary>SqlHierarchyId of Microsoft.SqlServer.Types; null when the assembly can't be loaded.</summary>
        internal static readonly Lazy<Type> HierarchyIdType = new Lazy<Type>(() => GetSqlType("SqlHierarchyId"));

        /// <summary>True when Microsoft.SqlServer.Types can be loaded.</summary>
        internal static bool IsSqlTypeAssemblyLoaded
        {
            get { return HierarchyIdType.Value != null; }
        }

        /// <summary>SqlHierarchyId.Parse, which reads a hierarchy id from its text (/1/2/).</summary>
        internal static readonly Lazy<Func<object, object>> ParseHierarchyId = new Lazy<Func<object, object>>(() =>
        {
            var parse = HierarchyIdType.Value.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static);
            var sqlStringType = parse.GetParameters()[0].ParameterType;
            return value => parse.Invoke(null, new[] { Activator.CreateInstance(sqlStringType, (string)value) });
        });

        /// <summary>Builds the SQL type named from a well-known text with its STGeomFromText.</summary>
        private static object FromText(string typeName, string text, int srid)
        {
            var type = GetSqlType(typeName);
            var fromText = type.GetMethod("STGeomFromText", BindingFlags.Public | BindingFlags.Static);
            var sqlChars = Activator.CreateInstance(fromText.GetParameters()[0].ParameterType, text.ToCharArray());
            return fromText.Invoke(null, new[] { sqlChars, srid });
        }

        /// <summary>The SqlGeography of a DbGeography, for a SQL Server bulk copy.</summary>
        internal static object ConvertToSqlGeography(DbGeography geography)
        {
            return geography == null ? null : FromText("SqlGeography", geography.AsText(), geography.CoordinateSystemId);
        }

        /// <summary>The SqlGeometry of a DbGeometry, for a SQL Server bulk copy.</summary>
        internal static object ConvertToSqlGeometry(DbGeometry geometry)
        {
            return geometry == null ? null : FromText("SqlGeometry", geometry.AsText(), geometry.CoordinateSystemId);
        }

        /// <summary>The SqlHierarchyId of a hierarchy id value, from its text.</summary>
        internal static object ConvertToSqlHierarchyId(object value)
        {
            return value == null ? null : ParseHierarchyId.Value(value.ToString());
        }

        #endregion
    }
}
