/*
 * Turns an EDMX model description into a DbModel. BuildModelFromContext gets the EDMX XML from a
 * configurable factory or from the context, can append its text to a static buffer, and hands it
 * to ParseModel. ParseModel deserializes the conceptual, storage and mapping sections into Schema
 * and SchemaMapping objects and runs each schema through ProcessSchema, whose steps resolve types,
 * associations and sets in a fixed order, before ApplySchemaFixups. PopulateAssociationSets sorts
 * the conceptual associations by multiplicity into lists kept on dbModel.Mapping. BuildMultiModel
 * joins the metadata of several models with a separator so that one model is built from all of
 * them.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Xml.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
    /// <summary>
    /// Each association picked by a DelegateCache filter has its AssociationSet flagged and added
    /// to the matching list on dbModel.Mapping. A set can be flagged twice: a many-to-many set, for
    /// example, gets both IsManyToMany and IsBidirectional and lands in both lists. Only
    /// edmSchema's associations are read.
    /// </summary>
    public static void PopulateAssociationSets(DbModel dbModel, SchemaMapping mappingModel, Schema edmSchema, Schema ssdlSchema)
    {
        // ToList runs the filter once, so both loops below walk the same associations.
        List<Relationship> manyToManyAssociations = edmSchema.Associations.Where(DelegateCache.Instance.IsManyToMany).ToList();
        foreach (var associationSet in manyToManyAssociations)
        {
            associationSet.AssociationSet.IsManyToMany = true;
            dbModel.Mapping.ManyToManyAssociationSets.Add(associationSet.AssociationSet);
        }

        foreach (var associationSet in manyToManyAssociations)
        {
            associationSet.AssociationSet.IsBidirectional = true;
            dbModel.Mapping.BidirectionalAssociationSets.Add(associationSet.AssociationSet);
        }

        // Zero-or-one-to-many and zero-or-one-to-one sets get the same two flags and lists:
        // reverse and foreign key.
        List<Relationship> zeroOneToManyAssociations = edmSchema.Associations.Where(DelegateCache.Instance.IsZeroOneToMany).ToList();
        foreach (var associationSet in zeroOneToManyAssociations)
        {
            associationSet.AssociationSet.IsReverse = true;
            dbModel.Mapping.ReverseAssociationSets.Add(associationSet.AssociationSet);
        }
        foreach (var associationSet in zeroOneToManyAssociations)
        {
            associationSet.AssociationSet.IsForeignKey = true;
            dbModel.Mapping.ForeignKeyAssociationSets.Add(associationSet.AssociationSet);
        }

        List<Relationship> zeroOneToOneAssociations = edmSchema.Associations.Where(DelegateCache.Instance.IsZeroOneToOne).ToList();
        foreach (var associationSet in zeroOneToOneAssociations)
        {
            associationSet.AssociationSet.IsReverse = true;
            dbModel.Mapping.ReverseAssociationSets.Add(associationSet.AssociationSet);
        }
        foreach (var associationSet in zeroOneToOneAssociations)
        {
            associationSet.AssociationSet.IsForeignKey = true;
            dbModel.Mapping.ForeignKeyAssociationSets.Add(associationSet.AssociationSet);
        }

        // For one-to-one associations the entity set of the dependent entity is recorded, not the
        // association set. This happens only when a referential constraint exists.
        foreach (var association in edmSchema.Associations.Where(DelegateCache.Instance.IsOneToOne).ToList())
        {
            if (association.ReferentialConstraint != null)
            {
                // Picks the end whose role names the dependent. With Ends[0].Role "Order" and
                // dependent role "Customer", the comparison fails and Ends[1] is chosen. Only the
                // first two ends are considered.
                RelationshipEnd end = association.Ends[0].Role == association.ReferentialConstraint.Dependent.Role ? association.Ends[0] : association.Ends[1];
                dbModel.Mapping.DirectForeignKeyRelationshipTables.Add(end.EntityType.EntitySet);
            }
        }

        List<Relationship> oneToManyAssociations = edmSchema.Associations.Where(DelegateCache.Instance.IsOneToMany).ToList();
        foreach (var associationSet in oneToManyAssociations)
        {
            associationSet.AssociationSet.IsReverse = true;
            dbModel.Mapping.ReverseAssociationSets.Add(associationSet.AssociationSet);
        }
        foreach (var associationSet in oneToManyAssociations)
        {
            // One-to-many sets join ForeignKeyAssociationSets like the zero-or-one cases, but they
            // are flagged with IsOneToManyForeignKey instead of IsForeignKey.
            associationSet.AssociationSet.IsOneToManyForeignKey = true;
            dbModel.Mapping.ForeignKeyAssociationSets.Add(associationSet.AssociationSet);
        }

        // Zero-or-one-to-zero-or-one sets become foreign keys only and are not added to the
        // reverse list.
        foreach (var associationSet in edmSchema.Associations.Where(DelegateCache.Instance.IsZeroOneToZeroOne).ToList())
        {
            associationSet.AssociationSet.IsForeignKey = true;
            dbModel.Mapping.ForeignKeyAssociationSets.Add(associationSet.AssociationSet);
        }
    }

    /// <summary>
    /// BuildSchemaIndexes runs first, so every later step works on an indexed schema. ParseModel
    /// calls this with isStoreModel false for the conceptual model and true for the storage model.
    /// </summary>
    internal static void ProcessSchema(Schema schema, bool isStoreModel = false)
    {
        BuildSchemaIndexes(schema);
        ProcessComplexTypes(schema, isStoreModel);
        ProcessEntityTypes(schema, isStoreModel);
        ProcessEnumTypes(schema, isStoreModel);
        ProcessAssociations(schema, isStoreModel);
        ProcessAssociationSets(schema, isStoreModel);
        ProcessEntitySets(schema, isStoreModel);
    }

    internal static void ProcessComplexTypes(Schema schema, bool isStoreModel = false)
    {
        var context = new ComplexTypeContext();
        context.CurrentSchema = schema;
        context.CurrentSchema.ComplexTypes.ForEach(context.ResolvePropertyTypes);
    }

    internal static void ProcessEntityTypes(Schema schema, bool isStoreModel = false)
    {
        var context = new EntityTypeContext();
        context.CurrentSchemaLookup = schema;
        context.CurrentSchemaLookup.EntityTypes.ForEach(context.LinkEntityType);
    }

    internal static void ProcessEnumTypes(Schema schema, bool isStoreModel = false)
    {
        schema.EnumTypes.ForEach(DelegateCache.Instance.ResolveEnumUnderlyingType);
    }

    internal static void ProcessAssociations(Schema schema, bool isStoreModel = false)
    {
        var context = new AssociationConstraintResolver();
        context.schema = schema;
        // Store schemas skip the constraint check while association ends are resolved.
        context.skipConstraintCheck = isStoreModel;
        context.schema.Associations.ForEach(context.ResolveEnds);
    }

    internal static void ProcessEntitySets(Schema schema, bool isStoreModel = false)
    {
        var context = new EntitySetContext();
        context.schema = schema;
        context.schema.EntityContainer.EntitySets.ForEach(context.BindEntitySet);

        if (isStoreModel)
        {
            // EnsureTableName runs only on the store model's entity sets, and only after every set
            // has been bound.
            context.schema.EntityContainer.EntitySets.ForEach(DelegateCache.Instance.EnsureTableName);
        }
    }

    internal static void ProcessAssociationSets(Schema schema, bool isStoreModel = false)
    {
        var context = new AssociationSetBinder();
        context.schema = schema;
        context.schema.EntityContainer.AssociationSets.ForEach(context.BindAssociationSet);
    }

    internal static DbModel BuildModelFromContext(DbContext context)
    {
        XDocument xmlModelEdmxDocument = null;

        // Specific callback that return the model edmx if needed
        if (EntityFrameworkManager.ModelEdmxFactory != null)
        {
            // A registered ModelEdmxFactory takes priority. If it returns null, the EDMX is read
            // from the context instead.
            xmlModelEdmxDocument = EntityFrameworkManager.ModelEdmxFactory(context);
        }

        // Edmx read from the context format
        if (xmlModelEdmxDocument == null)
        {
            xmlModelEdmxDocument = ColumnMappingReader.GetModelEdmx(context);
        }

        if (EntityFrameworkManager.TmpStoredModelEdmx)
        {
            // Each call appends the model's text instead of replacing it, so TmpModelEdmx
            // accumulates across calls, starting from an empty string.
            if (EntityFrameworkManager.TmpModelEdmx == null) EntityFrameworkManager.TmpModelEdmx = "";
            EntityFrameworkManager.TmpModelEdmx += xmlModelEdmxDocument.ToString();
        }

        return ParseModel(xmlModelEdmxDocument);
    }

    public static DbModel ParseModel(XDocument xmlModelEdmxDocument)
    {
        DbModel dbModel = new DbModel();
        string conceptualModelXmlString = null, storageModelXmlString = null, mappingModelXmlString = null;

        // Namespaces are stripped so the Element lookups below can match by local name alone. If a
        // section is missing, Element returns null and the chained call throws.
        XElement modelRootElem = XmlNamespaceExtensions.StripNamespaces(xmlModelEdmxDocument.Root);

        // Only the first child of each section is used. An empty section makes ElementAt(0) throw.
        conceptualModelXmlString = modelRootElem.Element("Runtime").Element("ConceptualModels").Elements().ElementAt(0).ToString();
        storageModelXmlString = modelRootElem.Element("Runtime").Element("StorageModels").Elements().ElementAt(0).ToString();
        mappingModelXmlString = modelRootElem.Element("Runtime").Element("Mappings").Elements().ElementAt(0).ToString();

        dbModel.ConceptualModel = XmlStringExtensions.DeserializeXml<Schema>(conceptualModelXmlString);

        dbModel.StoreModel = XmlStringExtensions.DeserializeXml<Schema>(storageModelXmlString);

        dbModel.MappingModel = XmlStringExtensions.DeserializeXml<SchemaMapping>(mappingModelXmlString);

        // The first entity container of each model becomes the working EntityContainer.
        // ProcessEntitySets and ProcessAssociationSets read this container.
        dbModel.ConceptualModel.EntityContainer = dbModel.ConceptualModel.EntityContainers[0];
        dbModel.StoreModel.EntityContainer = dbModel.StoreModel.EntityContainers[0];
        dbModel.MappingModel.EntityContainerMapping = dbModel.MappingModel.EntityContainerMappings[0];

        // Both schemas are fully processed before ApplySchemaFixups receives them together with
        // the mapping.
        ProcessSchema(dbModel.ConceptualModel, false);
        ProcessSchema(dbModel.StoreModel, true);

        ApplySchemaFixups(dbModel.MappingModel, dbModel.ConceptualModel, dbModel.StoreModel);

        return dbModel;
    }

    internal static DbModel BuildMultiModel(DbContext context)
    {
        // created the seperator
        string seperator = "---zzz_multi_model_split_zzz---";

        // get a list of names for all models
        List<string> modelNames = EntityMetadataLocator.GetModelNames(context);

        // When no model names are found, the context's base model name is used, so at least one
        // model is loaded.
        if (modelNames.Count == 0)
            modelNames.Add(EntityMetadataLocator.GetModelBaseName(context));

        // build out a single edmx doc to split up
        string cspaceString = EntityMetadataLocator.ConcatenateCsdlFiles(context, modelNames, seperator);
        // All three concatenations take the same model name list and separator, so each file kind
        // lists the models in the same order.
        string ssdlString = EntityMetadataLocator.ConcatenateSsdlFiles(context, modelNames, seperator);
        string filteredSchemaMappingString = EntityMetadataLocator.ConcatenateMslFiles(context, modelNames, seperator);
        // The separator is passed along with the joined strings, so BuildDbModel receives the same
        // marker that delimits each model's part.
        return BuildDbModel(cspaceString, ssdlString, filteredSchemaMappingString, seperator);
    }
}
