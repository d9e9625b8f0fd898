/*
 * Builds an internal database model either from three blocks of XML text (conceptual, store and
 * mapping) or from a DbContext's metadata workspace. BuildDbModel merges the fragments of each
 * block into one XML document and passes each root through StripNamespaces. It then deserializes
 * the three into schema and mapping objects, folds extra entity containers into the first, and
 * runs ProcessSchema and then ApplySchemaFixups. BuildSchemaIndexes fills a schema's name-keyed
 * dictionaries, falling back to ToDictionaryUnique if the plain build throws. CreateDbModel
 * chooses BuildModelFromContext or BuildMultiModel and retries with BuildMultiModel on one
 * specific NotSupportedException.
 */
using System;
using System.Linq;
using System.Xml.Linq;
// ReSharper disable RedundantCheckBeforeAssignment
#pragma warning disable 1591
namespace Z.EntityFramework.Extensions
{
    /// <summary>
    ///     Loads database models from EDMX content and from contexts.
    /// </summary>
    internal partial class EdmxModelLoader
    {
        #region Static

        /// <summary>
        ///     Loads a storage (SSpace), conceptual (CSpace) and mapping (CSSpace) model from a string.
        /// </summary>
        /// <param name="cacheContent">The conceptual model content (CSpace).</param>
        /// <param name="databaseContent">The database content (SSpace).</param>
        /// <param name="modelContent">The mapping content (CSSpace).</param>
        /// <param name="separator">Separator to split multiple models.</param>
        /// <returns>Returns the database model built from the loaded resources.</returns>
        public static Z.EntityFramework.Extensions.Core.Infrastructure.DbModel BuildDbModel(string cacheContent, string databaseContent, string modelContent, string separator)
        {
            // Each of these starts null, and its first parsed fragment becomes the document that
            // later fragments are merged into.
            System.Xml.Linq.XDocument document = default(System.Xml.Linq.XDocument); 
            System.Xml.Linq.XDocument database = default(System.Xml.Linq.XDocument); 
            System.Xml.Linq.XDocument model = default(System.Xml.Linq.XDocument);
            System.Xml.Linq.XElement storeModel = default(System.Xml.Linq.XElement);

            var res = new Z.EntityFramework.Extensions.Core.Infrastructure.DbModel();
            // RemoveEmptyEntries drops blank pieces, so with separator "|" the text "A||B" yields
            // only A and B. A is parsed as the document, and B's root children are appended under
            // A's root.
            foreach (string modelFragment in cacheContent.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (document == null)
                {
                    document = XDocument.Parse(modelFragment.Trim());
                }
                else
                {
                    // Only the child elements of a later fragment's root are copied. Its root name
                    // and attributes are dropped, so the first fragment's root is the one kept.
                    document.Root.Add(XDocument.Parse(modelFragment.Trim()).Root.Elements());
                }
            }

            // Store content is merged the same way as the conceptual content above.
            foreach (var databaseFragment in databaseContent.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (database == null)
                {
                    database = XDocument.Parse(databaseFragment.Trim());
                }
                else
                {
                    database.Root.Add(XDocument.Parse(databaseFragment.Trim()).Root.Elements());
                }
            }

            // Mapping content is merged the same way.
            foreach (var modelFragment in modelContent.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (model == null)
                {
                    model = XDocument.Parse(modelFragment.Trim());
                }
                else
                {
                    model.Root.Add(XDocument.Parse(modelFragment.Trim()).Root.Elements());
                }
            }

            // The roots pass through StripNamespaces before being turned back into strings, and
            // those strings are what DeserializeXml reads below.
            var conceptualModel = XmlNamespaceExtensions.StripNamespaces(document.Root);
            storeModel = XmlNamespaceExtensions.StripNamespaces(database.Root);
            var mappingModel = XmlNamespaceExtensions.StripNamespaces(model.Root);
            string cSpaceSchemaXml = conceptualModel.ToString();
            string databaseSchemaXml = storeModel.ToString();
            string cSSpaceSchemaXml = mappingModel.ToString();

            // Each XML string is deserialized into its own typed object: two Schema instances and
            // one SchemaMapping.
            res.StoreModel = XmlStringExtensions.DeserializeXml<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema>(databaseSchemaXml);

            res.ConceptualModel = XmlStringExtensions.DeserializeXml<Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema>(cSpaceSchemaXml);

            res.MappingModel = XmlStringExtensions.DeserializeXml<Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping>(cSSpaceSchemaXml);

            // Index [0] needs at least one container in each model. The first one becomes the
            // working container.
            res.ConceptualModel.EntityContainer = res.ConceptualModel.EntityContainers[0];
            res.MappingModel.EntityContainerMapping = res.MappingModel.EntityContainerMappings[0];
            res.StoreModel.EntityContainer = res.StoreModel.EntityContainers[0];
            // Only entity sets, and for the mapping only entity set mappings, are moved from later
            // containers into the first. For example, two containers holding 3 and 2 sets leave
            // the first with 5. Other contents of the later containers are not copied.
            res.ConceptualModel.EntityContainer.EntitySets.AddRange(res.ConceptualModel.EntityContainers.Skip(1).SelectMany(e => e.EntitySets));
            res.StoreModel.EntityContainer.EntitySets.AddRange(res.StoreModel.EntityContainers.Skip(1).SelectMany(e => e.EntitySets));
            res.MappingModel.EntityContainerMapping.EntitySetMappings.AddRange(res.MappingModel.EntityContainerMappings.Skip(1).SelectMany(e => e.EntitySetMappings));

            // The conceptual and store schemas are processed with different flags (false, then
            // true). The fixups run only after both are processed, because they take all three
            // models.
            ProcessSchema(res.ConceptualModel, false);
            ProcessSchema(res.StoreModel, true);

            ApplySchemaFixups(res.MappingModel, res.ConceptualModel, res.StoreModel);
            return res;
        }

        /// <summary>
        /// Builds the indexes.
        /// </summary>
        /// <param name="schema">The schema.</param>
        internal static void BuildSchemaIndexes(Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema schema)
        {
            // If any step in the try throws (for example, ToDictionary hits a duplicate name), the
            // catch rebuilds every index from scratch. This overwrites any dictionaries the try
            // had already assigned.
            try
            {
                schema.AssociationIndex = schema.Associations.ToDictionary(e => e.Name);
                schema.ComplexTypeIndex = schema.ComplexTypes.ToDictionary(e => e.Name);
                schema.EnumTypeIndex = schema.EnumTypes.ToDictionary(e => e.Name);
                schema.EntityTypeIndex = schema.EntityTypes.ToDictionary(e => e.Name);
                schema.EntityContainer.AssociationSetIndex = schema.EntityContainer.AssociationSets.ToDictionary(e => e.Name);
                // This dictionary is keyed by AssociationName rather than Name. Two association
                // sets that share one association therefore collide here and force the fallback
                // path.
                schema.EntityContainer.AssociationSetEndIndex = schema.EntityContainer.AssociationSets.ToDictionary(e => e.AssociationName);
                schema.EntityContainer.EntitySetIndex = schema.EntityContainer.EntitySets.ToDictionary(e => e.Name);
                // The fast path runs BuildPropertyAndNavigationIndexes and
                // BuildPropertyAndNavigationKeys on each type. The fallback runs different
                // delegates, BuildComplexTypeNameIndex and BuildEntityTypeNameIndex.
                schema.ComplexTypes.ForEach(DelegateCache.Instance.BuildPropertyAndNavigationIndexes);
                schema.EntityTypes.ForEach(DelegateCache.Instance.BuildPropertyAndNavigationKeys);
            }
            catch
            {
                // Each ToDictionaryUnique call gets a label string naming the index it builds.
                schema.AssociationIndex = DictionaryExtensions.ToDictionaryUnique(schema.Associations, e => e.Name, "Index_Associations_Name");
                schema.ComplexTypeIndex = DictionaryExtensions.ToDictionaryUnique(schema.ComplexTypes, e => e.Name, "Index_ComplexTypes_Name");
                schema.EnumTypeIndex = DictionaryExtensions.ToDictionaryUnique(schema.EnumTypes, e => e.Name, "Index_EnumTypes_Name");
                schema.EntityTypeIndex = DictionaryExtensions.ToDictionaryUnique(schema.EntityTypes, e => e.Name, "Index_EntityTypes_Name");
                schema.EntityContainer.AssociationSetIndex = DictionaryExtensions.ToDictionaryUnique(schema.EntityContainer.AssociationSets, e => e.Name, "Index_AssociationSets_Name");
                schema.EntityContainer.AssociationSetEndIndex = DictionaryExtensions.ToDictionaryUnique(schema.EntityContainer.AssociationSets, e => e.AssociationName, "Index_AssociationSets_AssociationName");
                schema.EntityContainer.EntitySetIndex = DictionaryExtensions.ToDictionaryUnique(schema.EntityContainer.EntitySets, e => e.Name, "Index_EntitySets_Name");
                schema.ComplexTypes.ForEach(DelegateCache.Instance.BuildComplexTypeNameIndex);
                schema.EntityTypes.ForEach(DelegateCache.Instance.BuildEntityTypeNameIndex);
            }
        }

        /// <summary>
        /// Gets the database model.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>Returns the database model.</returns>
        public static Z.EntityFramework.Extensions.Core.Infrastructure.DbModel CreateDbModel(System.Data.Entity.DbContext context)
        {
            // The DbContext is cast to IObjectContextAdapter to reach the ObjectContext and its
            // MetadataWorkspace.
            var metadata = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)context).ObjectContext.MetadataWorkspace;
            System.Data.Metadata.Edm.EntityContainer storageMappingItemCollection;
            // hasDatabaseFirstStore is true only when ForceDatabaseFirst is off and the store
            // space (SSpace) holds a container named "CodeFirstDatabase". The name lookup ignores
            // case.
            var hasDatabaseFirstStore = !Z.EntityFramework.Extensions.EntityFrameworkManager.ForceDatabaseFirst && metadata.TryGetEntityContainer("CodeFirstDatabase", true, System.Data.Metadata.Edm.DataSpace.SSpace, out storageMappingItemCollection);
            Z.EntityFramework.Extensions.Core.Infrastructure.DbModel result = null;
            try
            {
                // When hasDatabaseFirstStore is true the model comes from BuildModelFromContext;
                // otherwise it comes from BuildMultiModel.
                result = hasDatabaseFirstStore ? BuildModelFromContext(context) : BuildMultiModel(context);
            }
            catch (NotSupportedException ex)
            {
                bool shouldThrow = true;
                if (hasDatabaseFirstStore)
                {
                    // Only this exact message text leads to the retry with BuildMultiModel. Any
                    // other NotSupportedException, or any exception when hasDatabaseFirstStore is
                    // false, is rethrown.
                    if (ex.Message == "Creating a DbModelBuilder or writing the EDMX from a DbContext created using Database First or Model First is not supported. EDMX can only be obtained from a Code First DbContext created without using an existing DbCompiledModel.")
                    {
                        // If the retry fails, its exception is swallowed, shouldThrow stays true,
                        // and the original NotSupportedException is rethrown instead.
                        try
                        {
                            result = BuildMultiModel(context);
                            shouldThrow = false;
                        }
                        catch
                        {
                        }
                    }
                }

                if (shouldThrow)
                {
                    // A bare throw rethrows the caught exception with its stack trace intact.
                    throw;
                }
            }

            // This is non-null on every path that reaches here, unless a builder itself returned
            // null.
            return result;
        }
        #endregion
    }
}
#pragma warning restore 1591
