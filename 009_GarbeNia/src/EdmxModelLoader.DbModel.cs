/*
 * Builds the library's DbModel either from EDMX text or from a live DbContext. BuildDbModel splits
 * the conceptual, store and mapping texts on a separator and merges each set of fragments into one
 * XML document. It deserializes those documents into Schema and SchemaMapping objects and folds
 * extra containers into the first one. It then runs schema processing, mapping fix-up and the
 * save-order step, in that order. BuildSchemaIndexes fills name lookups on a schema, and
 * GenerateDbModel picks which reader to use for a context.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Metadata.Edm;
using System.Linq;
using System.Xml.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
    public static Z.EntityFramework.Extensions.Core.Infrastructure.DbModel BuildDbModel(string edmx, string ssdl, string msl, string separator)
    {
        XDocument mergedEdmx = null;
        XDocument mergedSsdl = null;
        XDocument mergedMsl = null;
        XElement mergedConceptualModels = null;
        XElement mergedStoreModels = null;

        string mergedConceptualString = null;
        string mergedStoreString = null;
        string mergedMslString = null;

        var model = new Z.EntityFramework.Extensions.Core.Infrastructure.DbModel();

        // RemoveEmptyEntries drops the empty pieces between back-to-back separators, so "A||B|"
        // with separator "|" gives two fragments; each is trimmed before parsing.
        var edmxSplitted = edmx.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);

        for (int i = 0; i < edmxSplitted.Length; i++)
        {
            // The first fragment becomes the merged document. Later fragments add only the child
            // elements of their root, so their root attributes are not kept. If there are no
            // fragments this stays null and the Root access further down throws.
            if (mergedEdmx == null)
            {
                mergedEdmx = XDocument.Parse(edmxSplitted[i].Trim());
            }
            else
            {
                mergedEdmx.Root.Add(XDocument.Parse(edmxSplitted[i].Trim()).Root.Elements());
            }
        }

        var ssdlSplitted = ssdl.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);

        for (int i = 0; i < ssdlSplitted.Length; i++)
        {
            if (mergedSsdl == null)
            {
                mergedSsdl = XDocument.Parse(ssdlSplitted[i].Trim());
            }
            else
            {
                mergedSsdl.Root.Add(XDocument.Parse(ssdlSplitted[i].Trim()).Root.Elements());
            }
        }

        var mslSplitted = msl.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);

        for (int i = 0; i < mslSplitted.Length; i++)
        {
            if (mergedMsl == null)
            {
                mergedMsl = XDocument.Parse(mslSplitted[i].Trim());
            }
            else
            {
                mergedMsl.Root.Add(XDocument.Parse(mslSplitted[i].Trim()).Root.Elements());
            }
        }

        mergedConceptualModels = XElementExtensions.WithoutNamespaceDeclarations(mergedEdmx.Root);

        mergedStoreModels = XElementExtensions.WithoutNamespaceDeclarations(mergedSsdl.Root);

        XElement mergedMappingModels = XElementExtensions.WithoutNamespaceDeclarations(mergedMsl.Root);

        mergedConceptualString = mergedConceptualModels.ToString();

        mergedStoreString = mergedStoreModels.ToString();

        mergedMslString = mergedMappingModels.ToString();

        model.ConceptualModel = XmlStringExtensions.DeserializeXml<Schema>(mergedConceptualString);

        model.StoreModel = XmlStringExtensions.DeserializeXml<Schema>(mergedStoreString);

        model.MappingModel = XmlStringExtensions.DeserializeXml<SchemaMapping>(mergedMslString);

        // The first container of each model becomes the primary one, so each model needs at least
        // one container or this indexing throws.
        model.ConceptualModel.EntityContainer = model.ConceptualModel.EntityContainers[0];
        model.StoreModel.EntityContainer = model.StoreModel.EntityContainers[0];
        model.MappingModel.EntityContainerMapping = model.MappingModel.EntityContainerMappings[0];

        // Multiple Model Containers
        model.ConceptualModel.EntityContainer.EntitySets.AddRange(model.ConceptualModel.EntityContainers.Skip(1).SelectMany(container => container.EntitySets));
        // Only entity sets and entity set mappings are moved into the primary container. For
        // example, containers holding 2 and 3 entity sets leave 5 in the first; association sets
        // stay where they were.
        model.StoreModel.EntityContainer.EntitySets.AddRange(model.StoreModel.EntityContainers.Skip(1).SelectMany(container => container.EntitySets));
        model.MappingModel.EntityContainerMapping.EntitySetMappings.AddRange(model.MappingModel.EntityContainerMappings.Skip(1).SelectMany(container => container.EntitySetMappings));

        // Both schemas go through ProcessSchema before FixUpMappings gets them, the store schema
        // with the flag set.
        ProcessSchema(model.ConceptualModel, false);
        ProcessSchema(model.StoreModel, true);

        FixUpMappings(model.MappingModel, model.ConceptualModel, model.StoreModel);
        // The save order is worked out once the mappings are bound.
        BuildDbModel(model, model.MappingModel, model.ConceptualModel, model.StoreModel);

        return model;
    }

    /// <summary>
    /// First tries plain ToDictionary, which throws on a duplicate or null key. The catch takes any
    /// exception, including one from the member indexers, and rebuilds every lookup with
    /// ToUniqueDictionary, passing a label for each index and using a different pair of member
    /// indexers.
    /// </summary>
    internal static void BuildSchemaIndexes(Schema schema)
    {
        try
        {
            schema.Index_Associations_Name = schema.Associations.ToDictionary(p => p.Name);
            schema.Index_ComplexTypes_Name = schema.ComplexTypes.ToDictionary(p => p.Name);
            schema.Index_EnumTypes_Name = schema.EnumTypes.ToDictionary(p => p.Name);
            schema.Index_EntityTypes_Name = schema.EntityTypes.ToDictionary(p => p.Name);
            schema.EntityContainer.AssociationSetLookup = schema.EntityContainer.AssociationSets.ToDictionary(p => p.Name);
            // This lookup is keyed by association name, so two association sets for the same
            // association collide here and send the whole method into the fallback.
            schema.EntityContainer.AssociationSetRoleLookup = schema.EntityContainer.AssociationSets.ToDictionary(p => p.AssociationName);
            schema.EntityContainer.EntitySetLookup = schema.EntityContainer.EntitySets.ToDictionary(p => p.Name);
            // The member indexes are built after the schema indexes, in both paths.
            schema.ComplexTypes.ForEach(DelegateCache.Instance.IndexMembersByName);
            schema.EntityTypes.ForEach(DelegateCache.Instance.IndexMembersByKey);
        }
        catch
        {
            // The fallback reassigns every index, replacing any that the try block had already
            // set.
            schema.Index_Associations_Name = DictionaryExtensions.ToUniqueDictionary(schema.Associations, p => p.Name, "Index_Associations_Name");
            schema.Index_ComplexTypes_Name = DictionaryExtensions.ToUniqueDictionary(schema.ComplexTypes, p => p.Name, "Index_ComplexTypes_Name");
            schema.Index_EnumTypes_Name = DictionaryExtensions.ToUniqueDictionary(schema.EnumTypes, p => p.Name, "Index_EnumTypes_Name");
            schema.Index_EntityTypes_Name = DictionaryExtensions.ToUniqueDictionary(schema.EntityTypes, p => p.Name, "Index_EntityTypes_Name");
            schema.EntityContainer.AssociationSetLookup = DictionaryExtensions.ToUniqueDictionary(schema.EntityContainer.AssociationSets, p => p.Name, "Index_AssociationSets_Name");
            schema.EntityContainer.AssociationSetRoleLookup = DictionaryExtensions.ToUniqueDictionary(schema.EntityContainer.AssociationSets, p => p.AssociationName, "Index_AssociationSets_AssociationName");
            schema.EntityContainer.EntitySetLookup = DictionaryExtensions.ToUniqueDictionary(schema.EntityContainer.EntitySets, p => p.Name, "Index_EntitySets_Name");
            schema.ComplexTypes.ForEach(DelegateCache.Instance.IndexComplexTypeMembers);
            schema.EntityTypes.ForEach(DelegateCache.Instance.IndexEntityTypeMembers);
        }
    }

    public static Z.EntityFramework.Extensions.Core.Infrastructure.DbModel GenerateDbModel(DbContext context)
    {
        System.Data.Metadata.Edm.EntityContainer ec;

        var mw = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace;

        // Default mappings are forced only when ForceDatabaseFirst is off and the workspace has a
        // store-space container named "CodeFirstDatabase", matched ignoring case.
        var forceDefaultMappings = !EntityFrameworkManager.ForceDatabaseFirst && mw.TryGetEntityContainer("CodeFirstDatabase", true, DataSpace.SSpace, out ec);

        var model = default(Z.EntityFramework.Extensions.Core.Infrastructure.DbModel);

        // Workaround for DB first
        try
        {
            // A Code First context is read by ReadModelFromContext; any other context is read as a
            // split model. Exceptions other than NotSupportedException pass straight to the
            // caller.
            model = forceDefaultMappings ? ReadModelFromContext(context) : ReadSplitModel(context);
        }
        catch (System.NotSupportedException ex)
        {
            var rethrow = true;

            // The retry happens only on the Code First path and only when the message matches this
            // exact text.
            if (forceDefaultMappings && ex.Message == "Creating a DbModelBuilder or writing the EDMX from a DbContext created using Database First or Model First is not supported. EDMX can only be obtained from a Code First DbContext created without using an existing DbCompiledModel.")
            {
                try
                {
                    // If the split read also fails, its exception is discarded and the original
                    // NotSupportedException is rethrown with its stack intact.
                    model = ReadSplitModel(context);
                    rethrow = false;
                }
                catch
                {
                }
            }

            if (rethrow)
            {
                throw;
            }
        }

        return model;
    }
}
