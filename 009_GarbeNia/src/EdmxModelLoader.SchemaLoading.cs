/*
 * Turns a context's EDMX metadata into an in-memory model. The document comes from a registered
 * factory or a fallback reader, and its conceptual, storage and mapping sections are deserialized
 * into schema objects. Each schema then runs through a fixed sequence of loading passes, and
 * mappings are fixed up against both schemas. RegisterAssociationSets sorts association sets into
 * save-order lists by relationship multiplicity. ReadSplitModel handles contexts made of several
 * models by joining their metadata with a separator.
 */
using System.Linq;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
    /// <summary>
    /// Fills the model's save-order lists from the conceptual associations, grouped by
    /// DelegateCache multiplicity predicates. Most groups are walked twice: the first pass sets one
    /// state flag and adds to an index-0 list, and the second sets another flag and adds to an
    /// index-1 list.
    /// </summary>
    public static void RegisterAssociationSets(Z.EntityFramework.Extensions.Core.Infrastructure.DbModel model,
        Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema,
        Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema)
    {
        // ToList fixes the matched set so both passes walk the same relationships in the same
        // order.
        var manyToMany = conceptualSchema.Associations.Where(DelegateCache.Instance.IsManyToMany).ToList();
        foreach (var relationship in manyToMany)
        {
            relationship.AssociationSet.IsFirstStateSet = true;
            model.SaveOrder.AssociationSetsIndex0.Add(relationship.AssociationSet);
        }

        foreach (var relationship in manyToMany)
        {
            relationship.AssociationSet.IsSecondStateSet = true;
            model.SaveOrder.AssociationSetsIndex1.Add(relationship.AssociationSet);
        }

        // This group and the two later foreign-key groups share AssociationSetsFkIndex0 and
        // AssociationSetsFkIndex1. Their entries therefore appear in group order:
        // zero-or-one-to-many optional, then one-to-many optional, then one-to-many.
        var zeroOrOneToManyOptional = conceptualSchema.Associations.Where(DelegateCache.Instance.IsZeroOrOneToManyOptional).ToList();
        foreach (var relationship in zeroOrOneToManyOptional)
        {
            relationship.AssociationSet.IsThirdStateSet = true;
            model.SaveOrder.AssociationSetsFkIndex0.Add(relationship.AssociationSet);
        }

        foreach (var relationship in zeroOrOneToManyOptional)
        {
            relationship.AssociationSet.IsFourthStateSet = true;
            model.SaveOrder.AssociationSetsFkIndex1.Add(relationship.AssociationSet);
        }

        var oneToManyOptional = conceptualSchema.Associations.Where(DelegateCache.Instance.IsOneToManyOptional).ToList();
        foreach (var relationship in oneToManyOptional)
        {
            relationship.AssociationSet.IsThirdStateSet = true;
            model.SaveOrder.AssociationSetsFkIndex0.Add(relationship.AssociationSet);
        }

        foreach (var relationship in oneToManyOptional)
        {
            relationship.AssociationSet.IsFourthStateSet = true;
            model.SaveOrder.AssociationSetsFkIndex1.Add(relationship.AssociationSet);
        }

        foreach (var relationship in conceptualSchema.Associations.Where(DelegateCache.Instance.IsOneToOne).ToList())
        {
            // A one-to-one association with no referential constraint adds nothing to any list.
            if (relationship.ReferentialConstraint != null)
            {
                RelationshipEnd dependentEnd;
                // The dependent end is found by role name. If Ends[0] does not match, Ends[1] is
                // taken without checking.
                if (relationship.Ends[0].Role == relationship.ReferentialConstraint.Dependent.Role)
                    dependentEnd = relationship.Ends[0];
                else
                    dependentEnd = relationship.Ends[1];
                // The entity set of the dependent type is recorded here, not the association set.
                model.SaveOrder.EntityTypesFkIndex.Add(dependentEnd.EntityType.EntitySet);
            }
        }

        var oneToMany = conceptualSchema.Associations.Where(DelegateCache.Instance.IsOneToMany).ToList();
        foreach (var relationship in oneToMany)
        {
            relationship.AssociationSet.IsThirdStateSet = true;
            model.SaveOrder.AssociationSetsFkIndex0.Add(relationship.AssociationSet);
        }

        foreach (var relationship in oneToMany)
        {
            // Unlike the optional groups, which set the fourth flag in their second pass, this
            // pass sets the fifth.
            relationship.AssociationSet.IsFifthStateSet = true;
            model.SaveOrder.AssociationSetsFkIndex1.Add(relationship.AssociationSet);
        }

        // Zero-or-one to zero-or-one sets only get a second-pass entry and the fourth flag, with
        // no index-0 entry.
        foreach (var relationship in conceptualSchema.Associations.Where(DelegateCache.Instance.IsZeroOrOneToZeroOrOne).ToList())
        {
            relationship.AssociationSet.IsFourthStateSet = true;
            model.SaveOrder.AssociationSetsFkIndex1.Add(relationship.AssociationSet);
        }
    }

    /// <summary>
    /// One method serves both schemas, and the passes always run in this order. isStoreModel is
    /// true only for the store schema, where it turns on constraint validation during association
    /// binding and default table naming for entity sets.
    /// </summary>
    internal static void ProcessSchema(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema, bool isStoreModel = false)
    {
        BuildSchemaIndexes(schema);
        LoadComplexTypes(schema, isStoreModel);
        LoadEntityTypes(schema, isStoreModel);
        LoadEnumTypes(schema, isStoreModel);
        LoadAssociations(schema, isStoreModel);
        LoadAssociationSets(schema, isStoreModel);
        LoadEntitySets(schema, isStoreModel);
    }

    internal static void LoadComplexTypes(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema, bool isStoreModel = false)
    {
        var loader = new ComplexTypeLoader { Model = schema };
        // Resolves property types for each complex type through a loader that holds the schema.
        loader.Model.ComplexTypes.ForEach(loader.ResolvePropertyTypes);
    }

    internal static void LoadEntityTypes(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema, bool isStoreModel = false)
    {
        var finalizer = new EntityTypeFinalizer { Model = schema };
        finalizer.Model.EntityTypes.ForEach(finalizer.FinalizeEntityType);
    }

    internal static void LoadEnumTypes(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema, bool isStoreModel = false)
    {
        schema.EnumTypes.ForEach(DelegateCache.Instance.ResolveEnumUnderlyingType);
    }

    internal static void LoadAssociations(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema, bool isStoreModel = false)
    {
        // ValidateConstraints follows isStoreModel, so only the store schema's associations are
        // bound with validation.
        var binder = new AssociationConstraintBinder { StorageSchema = schema, ValidateConstraints = isStoreModel };
        binder.StorageSchema.Associations.ForEach(binder.BindAssociation);
    }

    internal static void LoadEntitySets(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema, bool isStoreModel = false)
    {
        var binder = new EntitySetBinder { Schema = schema };
        binder.Schema.EntityContainer.EntitySets.ForEach(binder.BindEntitySet);
        // Only store entity sets get DefaultTableName, and only after every set has been bound.
        if (isStoreModel)
            binder.Schema.EntityContainer.EntitySets.ForEach(DelegateCache.Instance.DefaultTableName);
    }

    internal static void LoadAssociationSets(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema, bool isStoreModel = false)
    {
        var binder = new AssociationSetBinder { ContainerSchema = schema };
        binder.ContainerSchema.EntityContainer.AssociationSets.ForEach(binder.BindAssociationSet);
    }

    internal static Z.EntityFramework.Extensions.Core.Infrastructure.DbModel ReadModelFromContext(System.Data.Entity.DbContext context)
    {
        // A registered ModelEdmxFactory wins. If it is absent or returns null, the document is
        // read through SqlColumnMappings.
        System.Xml.Linq.XDocument edmx = null;
        if (Z.EntityFramework.Extensions.EntityFrameworkManager.ModelEdmxFactory != null)
            edmx = Z.EntityFramework.Extensions.EntityFrameworkManager.ModelEdmxFactory(context);
        if (edmx == null)
            edmx = SqlColumnMappings.GetEdmxDocument(context);
        // When TmpStoredModelEdmx is on, each document read is appended to TmpModelEdmx, so the
        // text accumulates across calls rather than being replaced.
        if (Z.EntityFramework.Extensions.EntityFrameworkManager.TmpStoredModelEdmx)
        {
            if (Z.EntityFramework.Extensions.EntityFrameworkManager.TmpModelEdmx == null)
                Z.EntityFramework.Extensions.EntityFrameworkManager.TmpModelEdmx = "";
            Z.EntityFramework.Extensions.EntityFrameworkManager.TmpModelEdmx += edmx;
        }

        return ParseEdmxModel(edmx);
    }

    public static Z.EntityFramework.Extensions.Core.Infrastructure.DbModel ParseEdmxModel(System.Xml.Linq.XDocument edmx)
    {
        string conceptualXml, storageXml, mappingXml;
        var model = new Z.EntityFramework.Extensions.Core.Infrastructure.DbModel();
        // Namespace declarations are stripped so the plain names Runtime, ConceptualModels and the
        // rest match without a namespace.
        var root = XElementExtensions.WithoutNamespaceDeclarations(edmx.Root);
        // Only the first child of each section is used. A missing section element throws on the
        // chained Element call, and an empty section throws in ElementAt(0).
        conceptualXml = root.Element("Runtime").Element("ConceptualModels").Elements().ElementAt(0).ToString();
        storageXml = root.Element("Runtime").Element("StorageModels").Elements().ElementAt(0).ToString();
        mappingXml = root.Element("Runtime").Element("Mappings").Elements().ElementAt(0).ToString();
        model.ConceptualModel = XmlStringExtensions.DeserializeXml<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema>(conceptualXml);
        model.StoreModel = XmlStringExtensions.DeserializeXml<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema>(storageXml);
        model.MappingModel = XmlStringExtensions.DeserializeXml<Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping>(mappingXml);
        // Each schema's first container becomes its active one, and further containers are
        // ignored.
        model.ConceptualModel.EntityContainer = model.ConceptualModel.EntityContainers[0];
        model.StoreModel.EntityContainer = model.StoreModel.EntityContainers[0];
        model.MappingModel.EntityContainerMapping = model.MappingModel.EntityContainerMappings[0];
        // The conceptual schema is processed with isStoreModel false and the store schema with
        // true. FixUpMappings runs after both, since it takes both processed schemas.
        ProcessSchema(model.ConceptualModel, false);
        ProcessSchema(model.StoreModel, true);
        FixUpMappings(model.MappingModel, model.ConceptualModel, model.StoreModel);
        // The save order is worked out once the mappings are bound.
        BuildDbModel(model, model.MappingModel, model.ConceptualModel, model.StoreModel);
        return model;
    }

    /// <summary>
    /// Joins the CSDL, SSDL and MSL of every model named in the context into one string each. If no
    /// names are found, the context's single model name is used.
    /// </summary>
    internal static Z.EntityFramework.Extensions.Core.Infrastructure.DbModel ReadSplitModel(System.Data.Entity.DbContext context)
    {
        // The same separator is used for all three concatenations and is passed to BuildDbModel
        // along with them.
        var separator = "---zzz_multi_model_split_zzz---";
        var modelNames = EdmxMetadataExtensions.GetModelNames(context);
        if (modelNames.Count == 0)
            modelNames.Add(EdmxMetadataExtensions.GetModelName(context));
        var csdl = EdmxMetadataExtensions.ConcatenateCsdl(context, modelNames, separator);
        var ssdl = EdmxMetadataExtensions.ConcatenateSsdl(context, modelNames, separator);
        var msl = EdmxMetadataExtensions.ConcatenateMsl(context, modelNames, separator);
        return BuildDbModel(csdl, ssdl, msl, separator);
    }
}
