/*
 * Builds an in-memory entity model from conceptual, store and mapping XML, taken either from
 * delimiter-separated fragment strings or from a DbContext's metadata. BuildDbModel merges the
 * fragments of each kind into one document, strips namespaces, deserializes the three into schema
 * objects and folds extra entity containers into the first one. It then runs ProcessSchema on both
 * schemas before ApplyAllMappings. PopulateNameIndexes fills the name-keyed lookups of a schema
 * and its chosen container. BuildModelFromContext chooses LoadModelFromContext or SplitMultiModel
 * by looking for a "CodeFirstDatabase" store container, and retries with SplitMultiModel only for
 * one exact NotSupportedException message.
 */
using System;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Xml.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using DbModel = Z.EntityFramework.Extensions.Core.Infrastructure.DbModel;

internal partial class EdmMappingRules
{
    public static DbModel BuildDbModel(string csdl, string ssdl, string msl, string delimiter)
    {
        XDocument csdlXDocument = null, ssdlXDocument = null, mslXDocument = null;

        var models = csdl.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < models.Length; index++)
        {
            var modelXml = models[index];
            var doc = XDocument.Parse(modelXml.Trim());
            // The first fragment becomes the host document. Later fragments contribute only their
            // root's child elements, so their own root element and its attributes are discarded.
            if (csdlXDocument == null)
                csdlXDocument = doc;
            else
                csdlXDocument.Root.Add(doc.Root.Elements());
        }

        models = ssdl.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < models.Length; index++)
        {
            var modelXml = models[index];
            var doc = XDocument.Parse(modelXml.Trim());
            if (ssdlXDocument == null)
                ssdlXDocument = doc;
            else
                ssdlXDocument.Root.Add(doc.Root.Elements());
        }

        models = msl.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < models.Length; index++)
        {
            var modelXml = models[index];
            var doc = XDocument.Parse(modelXml.Trim());
            if (mslXDocument == null)
                mslXDocument = doc;
            else
                mslXDocument.Root.Add(doc.Root.Elements());
        }

        // Namespaces are removed from each merged root before it is serialized back to a string
        // for deserialization.
        var csdlElement = XmlHelper.RemoveNamespaces(csdlXDocument.Root);
        var ssdlElement = XmlHelper.RemoveNamespaces(ssdlXDocument.Root);
        var mslElement = XmlHelper.RemoveNamespaces(mslXDocument.Root);

        var csdlXml = csdlElement.ToString();
        var ssdlXml = ssdlElement.ToString();
        var mslXml = mslElement.ToString();

        var model = new DbModel();
        model.ConceptualModel = StringExtensions.Deserialize<Schema>(csdlXml);
        model.StoreModel = StringExtensions.Deserialize<Schema>(ssdlXml);
        model.MappingModel = StringExtensions.Deserialize<SchemaMapping>(mslXml);

        // Indexing [0] requires each model to contain at least one container or container mapping.
        model.ConceptualModel.EntityContainer = model.ConceptualModel.EntityContainers[0];
        model.StoreModel.EntityContainer = model.StoreModel.EntityContainers[0];
        model.MappingModel.EntityContainerMapping = model.MappingModel.EntityContainerMappings[0];

        // Entity sets from the second container onward are appended to the first. For example,
        // containers holding 2, 1 and 3 sets leave 6 in the first. Association sets are not merged
        // here.
        model.ConceptualModel.EntityContainer.EntitySets.AddRange(model.ConceptualModel.EntityContainers.Skip(1).SelectMany(x => x.EntitySets));
        model.StoreModel.EntityContainer.EntitySets.AddRange(model.StoreModel.EntityContainers.Skip(1).SelectMany(x => x.EntitySets));
        model.MappingModel.EntityContainerMapping.EntitySetMappings.AddRange(model.MappingModel.EntityContainerMappings.Skip(1).SelectMany(x => x.EntitySetMappings));

        // Both schemas are processed before ApplyAllMappings, which receives them together with
        // the mapping model. The flag is true only for the store schema.
        ProcessSchema(model.ConceptualModel, false);
        ProcessSchema(model.StoreModel, true);
        ApplyAllMappings(model.MappingModel, model.ConceptualModel, model.StoreModel);

        return model;
    }

    internal static void PopulateNameIndexes(Schema target)
    {
        // ToDictionary throws on a duplicate key. The bare catch also reacts to any other failure,
        // including one from BuildIndex, and rebuilds every index from scratch.
        try
        {
            target.AssociationsDictionary = target.Associations.ToDictionary(x => x.Name);
            target.ComplexTypesDictionary = target.ComplexTypes.ToDictionary(x => x.Name);
            target.EnumTypesDictionary = target.EnumTypes.ToDictionary(x => x.Name);
            target.EntityTypesDictionary = target.EntityTypes.ToDictionary(x => x.Name);
            target.EntityContainer.AssociationSetsDictionary = target.EntityContainer.AssociationSets.ToDictionary(x => x.Name);
            // This index is keyed by association name, so two sets for the same association also
            // send control into the catch.
            target.EntityContainer.AssociationSetsAssociationDictionary = target.EntityContainer.AssociationSets.ToDictionary(x => x.AssociationName);
            target.EntityContainer.EntitySetsDictionary = target.EntityContainer.EntitySets.ToDictionary(x => x.Name);
            target.ComplexTypes.ForEach(x => x.BuildIndex());
            target.EntityTypes.ForEach(x => x.BuildIndex());
        }
        catch
        {
            // Each retry passes a label naming the index it builds to ToDictionaryUnique and
            // BuildIndex.
            target.AssociationsDictionary = CollectionExtensions.ToDictionaryUnique(target.Associations, x => x.Name, "Index_Associations_Name");
            target.ComplexTypesDictionary = CollectionExtensions.ToDictionaryUnique(target.ComplexTypes, x => x.Name, "Index_ComplexTypes_Name");
            target.EnumTypesDictionary = CollectionExtensions.ToDictionaryUnique(target.EnumTypes, x => x.Name, "Index_EnumTypes_Name");
            target.EntityTypesDictionary = CollectionExtensions.ToDictionaryUnique(target.EntityTypes, x => x.Name, "Index_EntityTypes_Name");
            target.EntityContainer.AssociationSetsDictionary = CollectionExtensions.ToDictionaryUnique(target.EntityContainer.AssociationSets, x => x.Name, "Index_AssociationSets_Name");
            target.EntityContainer.AssociationSetsAssociationDictionary = CollectionExtensions.ToDictionaryUnique(target.EntityContainer.AssociationSets, x => x.AssociationName, "Index_AssociationSets_AssociationName");
            target.EntityContainer.EntitySetsDictionary = CollectionExtensions.ToDictionaryUnique(target.EntityContainer.EntitySets, x => x.Name, "Index_EntitySets_Name");
            target.ComplexTypes.ForEach(x => x.BuildIndex("Index_ComplexTypes_Properties_Name"));
            target.EntityTypes.ForEach(x => x.BuildIndex("Index_EntityTypes_Properties_Name"));
        }
    }

    public static DbModel BuildModelFromContext(DbContext context)
    {
        var workspace = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace;

        // ForceDatabaseFirst skips the check entirely. The lookup is case-insensitive and runs in
        // the store space.
        var hasCodeFirstContainer = !EntityFrameworkManager.ForceDatabaseFirst && workspace.TryGetEntityContainer("CodeFirstDatabase", true, DataSpace.SSpace, out var _);

        DbModel model = null;
        try
        {
            model = hasCodeFirstContainer
                ? LoadModelFromContext(context)
                : SplitMultiModel(context);
        }
        catch (NotSupportedException exception)
        {
            var doFallback = true;

            // The retry happens only when a code-first container was found and the message matches
            // exactly. Other NotSupportedExceptions are rethrown, and other exception types never
            // reach this handler.
            if (hasCodeFirstContainer && exception.Message == "Creating a DbModelBuilder or writing the EDMX from a DbContext created using Database First or Model First is not supported. EDMX can only be obtained from a Code First DbContext created without using an existing DbCompiledModel.")
            {
                try
                {
                    // Any failure of this retry is swallowed, and the original
                    // NotSupportedException is rethrown instead.
                    model = SplitMultiModel(context);
                    doFallback = false;
                }
                catch
                {
                }
            }

            if (doFallback)
                throw;
        }

        return model;
    }
}
