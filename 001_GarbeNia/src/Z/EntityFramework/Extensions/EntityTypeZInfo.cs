using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Update;
using Z.EntityFramework.Plus;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// What the bulk operations read from an entity type of the model, computed once per type: its
    /// table or view, its inheritance mapping, its properties and navigations, and what it owns.
    /// </summary>
    public class EntityTypeZInfo
    {
        public EntityTypeZInfo(IEntityType entityType)
        {
            InnerEntityType = entityType;

            TableNameEF = RelationalEntityTypeExtensions.GetTableName(entityType);
            SchemaNameEF = entityType.GetSchema();
            ViewNameEF = RelationalEntityTypeExtensions.GetViewName(entityType);
            ViewSchemaEF = entityType.GetViewSchema();
            TableNameWithSchema = string.IsNullOrEmpty(SchemaNameEF) ? TableNameEF : SchemaNameEF + "." + TableNameEF;

            var mappingStrategy = entityType.GetMappingStrategy() ?? entityType.GetRootType().GetMappingStrategy();
            var hasHierarchy = entityType.BaseType != null || entityType.GetDerivedTypes().Any();
            IsTPT = hasHierarchy && mappingStrategy == RelationalAnnotationNames.TptMappingStrategy;
            IsTPC = hasHierarchy && mappingStrategy == RelationalAnnotationNames.TpcMappingStrategy;
            IsTPH = hasHierarchy && !IsTPT && !IsTPC;

            IsOwned = entityType.IsOwned();
            var ownership = entityType.FindOwnership();
            IsOwnedSameTable = IsOwned && ownership != null && TableNameWithSchema == GetTableNameWithSchema(ownership.PrincipalEntityType);
            IsView = TableNameEF == null && ViewNameEF != null;
            JsonColumnName = entityType.GetContainerColumnName() ?? "";
            HasSystemVersioningTemporalTable = entityType.FindAnnotation("SqlServer:IsTemporal")?.Value as bool? == true;
            IsSelfHierarchy = entityType.GetForeignKeys().Any(x => x.PrincipalEntityType == entityType || x.PrincipalEntityType.IsAssignableFrom(entityType));

            AllBaseTypesAscending = new List<IEntityType>();

            for (var baseType = entityType.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                AllBaseTypesAscending.Add(baseType);
            }

            PropertiesWithDerivedFalse = entityType.GetProperties().ToList();
            PropertiesHashSet = new HashSet<IProperty>(PropertiesWithDerivedFalse);

            var ownedForeignKeys = entityType.GetReferencingForeignKeys().Where(x => x.IsOwnership).ToList();

            ForeignKeys_OwnedMany_OtherTable = ownedForeignKeys.Where(x => !x.IsUnique).ToList();
            ForeignKeys_OwnedOne_SameTable = new Lazy<List<IForeignKey>>(() => ownedForeignKeys.Where(x => x.IsUnique && GetTableNameWithSchema(x.DeclaringEntityType) == TableNameWithSchema).ToList());
            ForeignKeys_OwnedOne_OtherTable = new Lazy<List<IForeignKey>>(() => ownedForeignKeys.Where(x => x.IsUnique && GetTableNameWithSchema(x.DeclaringEntityType) != TableNameWithSchema).ToList());
            IsOwner = ownedForeignKeys.Count > 0;

            Navigations = new Lazy<List<NavigationZInfo>>(() => entityType.GetNavigations().Select(x => new NavigationZInfo(this, x)).ToList());
            OwnedPropertiesLazy = new Lazy<List<IProperty>>(() => ForeignKeys_OwnedOne_SameTable.Value.SelectMany(x => x.DeclaringEntityType.ToZInfo().PropertiesHashSetWithOwnedSameTableMappingLogique.Value).ToList());
            PropertiesHashSetWithOwnedSameTableMappingLogique = new Lazy<HashSet<IProperty>>(() => new HashSet<IProperty>(PropertiesWithDerivedFalse.Concat(OwnedPropertiesLazy.Value)));
            HasOwned_OtherTableTrueCheckProfondeur = ForeignKeys_OwnedOne_OtherTable.Value.Count > 0 || ForeignKeys_OwnedMany_OtherTable.Count > 0
                || ForeignKeys_OwnedOne_SameTable.Value.Any(x => x.DeclaringEntityType.ToZInfo().HasOwned_OtherTableTrueCheckProfondeur);
        }

        /// <summary>The type has no primary key.</summary>
        public bool IsKeyless => InnerEntityType.FindPrimaryKey() == null;

        /// <summary>An owned type stored as JSON inside its owner's column.</summary>
        public bool IsInjected => IsOwned && InnerEntityType.IsMappedToJson();

        public IEntityType InnerEntityType { get; }

        private static string GetTableNameWithSchema(IEntityType entityType)
        {
            var schema = entityType.GetSchema();
            return string.IsNullOrEmpty(schema) ? RelationalEntityTypeExtensions.GetTableName(entityType) : schema + "." + RelationalEntityTypeExtensions.GetTableName(entityType);
        }

        /// <summary>The type whose table columns this type's columns belong to: the owner for a type owned in its table.</summary>
        public EntityTypeZInfo RealEntityType => IsOwnedSameTable ? InnerEntityType.FindOwnership().PrincipalEntityType.ToZInfo().RealEntityType : this;

        public string TableNameEF { get; }

        public string SchemaNameEF { get; }

        public string ViewNameEF { get; }

        public string ViewSchemaEF { get; }

        public string TableNameWithSchema { get; }

        /// <summary>The column holding the type as JSON, or "" when it is not mapped to JSON.</summary>
        public string JsonColumnName { get; }

        public bool IsTPT { get; }

        public bool IsTPH { get; }

        public bool IsTPC { get; }

        public bool IsOwned { get; }

        /// <summary>An owned type stored in its owner's table.</summary>
        public bool IsOwnedSameTable { get; }

        public bool IsOwner { get; }

        public bool IsView { get; }

        public bool IsSelfHierarchy { get; internal set; }

        public bool HasSystemVersioningTemporalTable { get; }

        public bool HasOwned_OtherTableTrueCheckProfondeur { get; }

        /// <summary>The base types, nearest first.</summary>
        public List<IEntityType> AllBaseTypesAscending { get; }

        public List<EntityTypeZInfo> AllBaseTypeInfosAscending => AllBaseTypesAscending.Select(x => x.ToZInfo()).ToList();

        /// <summary>The properties of the type, its base types' included.</summary>
        public List<IProperty> PropertiesWithDerivedFalse { get; }

        public HashSet<IProperty> PropertiesHashSet { get; }

        /// <summary>The properties, with those of the types it owns in its own table.</summary>
        public Lazy<HashSet<IProperty>> PropertiesHashSetWithOwnedSameTableMappingLogique { get; }

        /// <summary>
        /// Every property stored in this type's table, owned types in the same table included,
        /// keyed by its path from this type ("Address.City"). The first property of a path wins.
        /// </summary>
        public Dictionary<string, IProperty> AllPathWithProperties
        {
            get
            {
                var result = new Dictionary<string, IProperty>();
                foreach (var property in PropertiesHashSetWithOwnedSameTableMappingLogique.Value)
                {
                    result.TryAdd(property.ToZInfo().GetFlatternHierarchyPath(InnerEntityType), property);
                }

                return result;
            }
        }

        public Lazy<List<IProperty>> OwnedPropertiesLazy { get; }

        public List<IForeignKey> ForeignKeys_OwnedMany_OtherTable { get; }

        public Lazy<List<IForeignKey>> ForeignKeys_OwnedOne_SameTable { get; }

        public Lazy<List<IForeignKey>> ForeignKeys_OwnedOne_OtherTable { get; }

        public Lazy<List<NavigationZInfo>> Navigations { get; }

        /// <summary>
        /// The columns of a temporal table's period (start, end): a query of the table selects them
        /// beside its columns (SQL Server's annotations name their properties).
        /// </summary>
        public Tuple<string, string> ToViewDefinitionInfo(DbContext context)
        {
            string PeriodColumn(string annotation) => InnerEntityType.FindProperty((string)InnerEntityType.FindAnnotation(annotation)?.Value ?? "")?.GetColumnName();
            return new Tuple<string, string>(PeriodColumn("SqlServer:TemporalPeriodStartPropertyName"), PeriodColumn("SqlServer:TemporalPeriodEndPropertyName"));
        }

        /// <summary>
        /// Under TPT the rows of one command belong to the type of the entity it saves, which can be a
        /// derived type.
        /// </summary>
        public EntityTypeZInfo GetEntityTypeInfoFromModificationCommandForTpt(ModificationCommand command)
        {
            var entry = command.Entries.FirstOrDefault();
            return entry == null ? this : entry.EntityType.ToZInfo();
        }
    }
}
