/*
 * Builds an in-memory model of an Entity Framework context from its EDMX XML. LoadModelFromContext
 * gets the document from an optional factory or from the context, may append its text to a static
 * buffer, and passes it to ParseModel. ParseModel deserializes the first conceptual, storage and
 * mapping elements, keeps the first entity container of each, binds both schemas through
 * ProcessSchema and then applies the mappings. LinkAssociationSets sorts conceptual associations
 * with multiplicity predicates, then flags their association sets and adds them to lists on the
 * database mapping. SplitMultiModel reads schema text from several model resources joined by a
 * separator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Xml.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using Z.EntityFramework.Extensions.Core.Infrastructure;

internal partial class EdmMappingRules
{
    /// <summary>
    /// Sorts the associations of the conceptual schema by kind and registers their association sets on the model.
    /// </summary>
    public static void LinkAssociationSets(DbModel dbModel, SchemaMapping mapping, Schema cSchema, Schema sSchema)
    {
        // Many-to-many associations take two passes over the same list: the first flags and
        // records them as many-to-many, the second as link-table associations.
        var associationList = cSchema.Associations.Where(DelegateCache.SharedInstance.IsManyToMany).ToList();

        foreach (var association in associationList)
        {
            association.AssociationSet.IsManyToMany = true;
            dbModel.DatabaseMapping.ManyToManyAssociations.Add(association.AssociationSet);
        }

        foreach (var association in associationList)
        {
            association.AssociationSet.HasLinkTable = true;
            dbModel.DatabaseMapping.LinkTableAssociations.Add(association.AssociationSet);
        }

        // Zero-or-one-to-many associations are recorded as one-to-many and as foreign-key
        // associations with an optional key.
        associationList = cSchema.Associations.Where(DelegateCache.SharedInstance.IsZeroOrOneToManyB).ToList();

        foreach (var association in associationList)
        {
            association.AssociationSet.IsOneToMany = true;
            dbModel.DatabaseMapping.OneToManyAssociations.Add(association.AssociationSet);
        }

        foreach (var association in associationList)
        {
            association.AssociationSet.HasOptionalForeignKey = true;
            dbModel.DatabaseMapping.ForeignKeyAssociations.Add(association.AssociationSet);
        }

        // Plain one-to-many associations get the same two flags and lists as the
        // zero-or-one-to-many group above.
        associationList = cSchema.Associations.Where(DelegateCache.SharedInstance.IsOneToMany).ToList();

        foreach (var association in associationList)
        {
            association.AssociationSet.IsOneToMany = true;
            dbModel.DatabaseMapping.OneToManyAssociations.Add(association.AssociationSet);
        }

        foreach (var association in associationList)
        {
            association.AssociationSet.HasOptionalForeignKey = true;
            dbModel.DatabaseMapping.ForeignKeyAssociations.Add(association.AssociationSet);
        }

        // Exact one-to-one associations set no flag on the association set; only those with a
        // referential constraint are used, and the dependent end's entity set is recorded instead.
        foreach (var association in cSchema.Associations.Where(DelegateCache.SharedInstance.IsOneToOneExact).ToList())
        {
            if (association.ReferentialConstraint != null)
            {
                // The dependent end is found by role. For ends [Order, Detail] with dependent role
                // Detail, Ends[0] does not match, so Ends[1] is chosen; any mismatch falls to
                // Ends[1] unchecked.
                RelationshipEnd dependentEnd = (association.Ends[0].Role == association.ReferentialConstraint.Dependent.Role) ? association.Ends[0] : association.Ends[1];
                dbModel.DatabaseMapping.OneToOneStructuralAssociations.Add(dependentEnd.EntityType.EntitySet);
            }
        }

        // Required one-to-many associations differ from the earlier one-to-many groups only in
        // marking the foreign key as required.
        associationList = cSchema.Associations.Where(DelegateCache.SharedInstance.IsOneToManyRequired).ToList();

        foreach (var association in associationList)
        {
            association.AssociationSet.IsOneToMany = true;
            dbModel.DatabaseMapping.OneToManyAssociations.Add(association.AssociationSet);
        }

        foreach (var association in associationList)
        {
            association.AssociationSet.HasRequiredForeignKey = true;
            dbModel.DatabaseMapping.ForeignKeyAssociations.Add(association.AssociationSet);
        }

        // Zero-or-one to zero-or-one associations go only to the foreign-key list, with an
        // optional key, and not to the one-to-many list.
        foreach (var association in cSchema.Associations.Where(DelegateCache.SharedInstance.IsZeroOrOneToZeroOrOne).ToList())
        {
            association.AssociationSet.HasOptionalForeignKey = true;
            dbModel.DatabaseMapping.ForeignKeyAssociations.Add(association.AssociationSet);
        }
    }

    /// <summary>
    /// Name indexes are filled before any binder runs. isStoreModel only changes relationship
    /// checks and entity-set table defaults; the other binders ignore it.
    /// </summary>
    internal static void ProcessSchema(Schema schema, bool isStoreModel = false)
    {
        PopulateNameIndexes(schema);
        BindComplexTypes(schema, isStoreModel);
        BindEntityTypes(schema, isStoreModel);
        BindEnumTypes(schema, isStoreModel);
        BindRelationships(schema, isStoreModel);
        BindAssociationSets(schema, isStoreModel);
        BindEntitySets(schema, isStoreModel);
    }

    internal static void BindComplexTypes(Schema schema, bool isStoreModel = false)
    {
        var binder = new ComplexTypeBinder();
        binder.SchemaRef = schema;
        binder.SchemaRef.ComplexTypes.ForEach(binder.BindComplexProperties);
    }

    internal static void BindEntityTypes(Schema schema, bool isStoreModel = false)
    {
        var binder = new EntityTypeBinder();
        binder.ModelSchema = schema;
        binder.ModelSchema.EntityTypes.ForEach(binder.LinkEntityType);
    }

    internal static void BindEnumTypes(Schema schema, bool isStoreModel = false)
    {
        // Each enum type's underlying type is resolved through a shared cached delegate rather
        // than a binder instance.
        schema.EnumTypes.ForEach(DelegateCache.SharedInstance.ResolveEnumUnderlyingType);
    }

    internal static void BindRelationships(Schema schema, bool isStoreModel = false)
    {
        var resolver = new AssociationResolver();
        resolver.conceptualSchema = schema;
        // Store-model associations are resolved with checks skipped; conceptual ones keep them.
        resolver.skipChecks = isStoreModel;
        resolver.conceptualSchema.Associations.ForEach(resolver.ResolveAssociation);
    }

    internal static void BindEntitySets(Schema schema, bool isStoreModel = false)
    {
        var binder = new EntitySetBinder();
        binder.conceptualSchema = schema;
        binder.conceptualSchema.EntityContainer.EntitySets.ForEach(binder.BindEntitySet);

        // The table default runs as a second pass, only for the store model, after every entity
        // set has been bound.
        if (isStoreModel)
        {
            binder.conceptualSchema.EntityContainer.EntitySets.ForEach(DelegateCache.SharedInstance.DefaultEntitySetTable);
        }
    }

    internal static void BindAssociationSets(Schema schema, bool isStoreModel = false)
    {
        var binder = new AssociationSetBinder();
        binder.schema = schema;
        binder.schema.EntityContainer.AssociationSets.ForEach(binder.BindAssociationSet);
    }

    internal static DbModel LoadModelFromContext(DbContext context)
    {
        XDocument edmx = null;

        // A registered factory is tried first. A null result, like a missing factory, falls back
        // to generating the document from the context.
        if (EntityFrameworkManager.ModelEdmxFactory != null)
        {
            edmx = EntityFrameworkManager.ModelEdmxFactory(context);
        }

        if (edmx == null)
        {
            edmx = BulkCopyExtensions.ToEdmxDocument(context);
        }

        // The text is appended, not replaced, so each load while the flag is set adds another
        // document to the buffer.
        if (EntityFrameworkManager.TmpStoredModelEdmx)
        {
            if (EntityFrameworkManager.TmpModelEdmx == null)
            {
                EntityFrameworkManager.TmpModelEdmx = "";
            }

            EntityFrameworkManager.TmpModelEdmx += edmx.ToString();
        }

        return ParseModel(edmx);
    }

    public static DbModel ParseModel(XDocument edmx)
    {
        var dbModel = new DbModel();

        // Namespaces are stripped so plain names such as "Runtime" match. A missing section makes
        // Element return null and the chained call throw, and an empty section makes ElementAt(0)
        // throw.
        XElement root = XmlHelper.RemoveNamespaces(edmx.Root);
        string conceptualXml = root.Element("Runtime").Element("ConceptualModels").Elements().ElementAt(0).ToString();
        string storageXml = root.Element("Runtime").Element("StorageModels").Elements().ElementAt(0).ToString();
        string mappingXml = root.Element("Runtime").Element("Mappings").Elements().ElementAt(0).ToString();

        dbModel.ConceptualModel = StringExtensions.Deserialize<Schema>(conceptualXml);
        dbModel.StoreModel = StringExtensions.Deserialize<Schema>(storageXml);
        dbModel.MappingModel = StringExtensions.Deserialize<SchemaMapping>(mappingXml);

        // Only the first container of each model is kept; any others are not bound.
        dbModel.ConceptualModel.EntityContainer = dbModel.ConceptualModel.EntityContainers[0];
        dbModel.StoreModel.EntityContainer = dbModel.StoreModel.EntityContainers[0];
        dbModel.MappingModel.EntityContainerMapping = dbModel.MappingModel.EntityContainerMappings[0];

        // Mappings are applied only after both schemas are bound, because they join conceptual,
        // store and mapping models.
        ProcessSchema(dbModel.ConceptualModel, false);
        ProcessSchema(dbModel.StoreModel, true);
        ApplyAllMappings(dbModel.MappingModel, dbModel.ConceptualModel, dbModel.StoreModel);

        return dbModel;
    }

    internal static DbModel SplitMultiModel(DbContext context)
    {
        // The same separator is passed to every reader and to BuildDbModel so the joined text can
        // be told apart per model.
        string separator = "---zzz_multi_model_split_zzz---";
        List<string> modelNames = ModelResourceExtensions.GetModelNames(context);

        // With no model names found, one name from the mapping file is used, so the readers never
        // get an empty list.
        if (modelNames.Count == 0)
        {
            modelNames.Add(ModelResourceExtensions.ResolveMappingFileName(context));
        }

        string conceptualXml = ModelResourceExtensions.ReadConceptualSchemas(context, modelNames, separator);
        string storageXml = ModelResourceExtensions.ReadStorageSchemas(context, modelNames, separator);
        string mappingXml = ModelResourceExtensions.ReadMappingSchemas(context, modelNames, separator);

        return BuildDbModel(conceptualXml, storageXml, mappingXml, separator);
    }
}
