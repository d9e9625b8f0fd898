/*
 * Extension methods on a DbContext that find the entity data model's conceptual (.csdl), mapping
 * (.msl) and storage (.ssdl) schemas and read their text. GetModelNames picks the model names:
 * first a configured name or name factory, then the mapping metadata, then the connection string.
 * The Read*Schemas methods add the extension to each name, load each text from a disk path, the
 * context's assembly resources or any loaded assembly, and join the texts with a separator. Other
 * helpers take a resource file name or stream straight from the entity connection string, and look
 * up a conceptual entity type, refreshing the model once if the first lookup misses. The public
 * model-processing entry points forward to core methods and pass no context.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal static class ModelResourceExtensions
{
    /// <summary>
    /// Looks the CSDL type name up in the cached conceptual model. On a miss it refreshes the model
    /// and looks again once. If the second lookup also misses, it throws with the type name in the
    /// message.
    /// </summary>
    internal static SchemaEntityType GetConceptualEntityType(this DbContext @this, string csdlTypeName)
    {
        if (!@this.GetModel().ConceptualModel.EntityTypesDictionary.TryGetValue(csdlTypeName, out var edmx))
        {
            @this.RefreshModel();
            if (!@this.GetModel().ConceptualModel.EntityTypesDictionary.TryGetValue(csdlTypeName, out edmx))
            {
                throw new Exception(string.Format(ErrorMessages.EntityTypeNotFoundMessage, csdlTypeName));
            }
        }

        return edmx;
    }

    internal static DbModel BuildModelFromRuntimeXml(this DbContext @this)
    {
        var dbModel = new DbModel();

        #region Simplify XML

        var edmxXDocument = BulkCopyExtensions.ToEdmxDocument(@this);
        // The root's default namespace is wrapped in braces so that the element lookups below can
        // use XName's "{namespace}local" form.
        var @namespace = "{" + edmxXDocument.Root.Attribute("xmlns").Value + "}";

        // Matches xmlns declarations, xsi attributes, p0–p9 prefixed attributes and
        // customannotation attributes, including any prefixed forms of each, so that Regex.Replace
        // can strip them from the serialized schema text.
        var regex = "xmlns(:\\w+)?=\"([^\"]+)\"|xsi(:\\w+)?=\"([^\"]+)\"|p[0-9](:\\w+)?=\"([^\"]+)\"|customannotation(:\\w+)?=\"([^\"]+)\"";
        // Takes the first child of Runtime/ConceptualModels and removes the matched attributes. It
        // then drops the "annotation:" prefix, so the remaining attributes read as unprefixed
        // names.
        var csdl = Regex.Replace(edmxXDocument.Root.Element(@namespace + "Runtime").Element(@namespace + "ConceptualModels").Elements().ElementAt(0).ToString(), regex, "").Replace(" annotation:", " ");
        // Does the same for the first child of Runtime/StorageModels, dropping the "store:" prefix
        // instead.
        var ssdl = Regex.Replace(edmxXDocument.Root.Element(@namespace + "Runtime").Element(@namespace + "StorageModels").Elements().ElementAt(0).ToString(), regex, "").Replace(" store:", " ");

        #endregion

        return dbModel;
    }

    /// <summary>
    /// Returns null when ".csdl" does not occur in the entity connection string.
    /// </summary>
    internal static string GetConceptualModelFileName(this DbContext @this)
    {
        var connectionString = @this.Database.GetEntityConnection().ConnectionString;

        var index = connectionString.IndexOf(".csdl", StringComparison.InvariantCulture);
        if (index == -1)
            return null;

        index += 4;
        var start = connectionString.Substring(0, index).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(start, index - start + 1);
    }

    /// <summary>
    /// Uses the same name extraction as GetConceptualModelFileName, but searches only the context
    /// type's own assembly. It returns null if the connection string has no ".csdl" or that
    /// assembly has no such resource.
    /// </summary>
    internal static Stream GetConceptualModelStream(this DbContext @this)
    {
        var connectionString = @this.Database.GetEntityConnection().ConnectionString;

        var index = connectionString.IndexOf(".csdl", StringComparison.InvariantCulture);
        if (index == -1)
            return null;

        index += 4;
        var start = connectionString.Substring(0, index).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        var assemblyResourceName = connectionString.Substring(start, index - start + 1);
        return @this.GetType().Assembly.GetManifestResourceStream(assemblyResourceName);
    }

    /// <summary>
    /// Reads "&lt;name&gt;.csdl" for each model name and puts the separator plus a newline between
    /// texts, never before the first one. An empty list gives an empty string. For ["A","B"] the
    /// result is textA, separator, newline, textB. Any name that cannot be found makes the whole
    /// call throw.
    /// </summary>
    internal static string ReadConceptualSchemas(this DbContext @this, List<string> modelsName, string separator)
    {
        var stringBuilder = new StringBuilder();

        var first = true;
        foreach (var name in modelsName)
        {
            var content = @this.ReadConceptualSchemaText(name + ".csdl");
            if (!first) stringBuilder.AppendLine(separator);
            first = false;

            stringBuilder.Append(content);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// The first source found wins. A name containing a backslash is tried first as a file on disk.
    /// Next come the context type's assembly resources, then each assembly loaded in the current
    /// AppDomain, in the order GetAssemblies returns them.
    /// </summary>
    internal static string ReadConceptualSchemaText(this DbContext @this, string name)
    {
        if (name.Contains("\\"))
        {
            if (File.Exists(name))
            {
                return File.ReadAllText(name);
            }
        }

        // Exceptions from resource lookup are swallowed, so a failure moves the search on to the
        // next source instead of ending it.
        try
        {
            using (var resourceStream = @this.GetType().Assembly.GetManifestResourceStream(name))
            {
                if (resourceStream != null)
                {
                    using (var reader = new StreamReader(resourceStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (var i = 0; i < loadedAssemblies.Length; i++)
        {
            var loadedAssembly = loadedAssemblies[i];
            try
            {
                using (var resourceStream = loadedAssembly.GetManifestResourceStream(name))
                {
                    if (resourceStream != null)
                    {
                        using (var reader = new StreamReader(resourceStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        // Reached only when no file or manifest resource matches the name.
        throw new Exception("Stream not found (Conceptual).");
    }

    /// <summary>
    /// Public entry point. It passes a null context, so the core method works from the model and
    /// document alone.
    /// </summary>
    public static void ProcessModel(DbModel dbModel, XDocument document)
    {
        ModelResourceExtensions.ProcessModelCore(null, dbModel, document);
    }

    internal static void ProcessModelCore(DbContext context, DbModel dbModel, XDocument edmx_document = null)
    {
    }

    public static void PostProcessModel(DbModel dbModel, XDocument document)
    {
        ModelResourceExtensions.PostProcessModelCore(null, dbModel, document);
    }

    internal static void PostProcessModelCore(DbContext context, DbModel dbModel, XDocument edmx_document = null)
    {
    }

    public static void FinalizeModel(DbModel dbModel, XDocument document)
    {
        ModelResourceExtensions.FinalizeModelCore(null, dbModel, document);
    }

    internal static void FinalizeModelCore(DbContext context, DbModel dbModel, XDocument edmx_document = null)
    {
    }

    internal static DbModel CreateEmptyDbModel(this DbContext @this)
    {
        return new DbModel();
    }

    internal static string GetMappingFileName(this DbContext @this)
    {
        var connectionString = @this.Database.GetEntityConnection().ConnectionString;

        var index = connectionString.IndexOf(".msl", StringComparison.InvariantCulture);
        if (index == -1)
            return null;

        index += 3;
        var start = connectionString.Substring(0, index).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(start, index - start + 1);
    }

    /// <summary>
    /// Returns null if the connection string has no ".msl" or the context's assembly has no
    /// resource by that name.
    /// </summary>
    internal static Stream GetMappingFileStream(this DbContext @this)
    {
        var connectionString = @this.Database.GetEntityConnection().ConnectionString;

        var index = connectionString.IndexOf(".msl", StringComparison.InvariantCulture);
        if (index == -1)
            return null;

        index += 3;
        var start = connectionString.Substring(0, index).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        var assemblyResourceName = connectionString.Substring(start, index - start + 1);
        return @this.GetType().Assembly.GetManifestResourceStream(assemblyResourceName);
    }

    /// <summary>
    /// Same joining rules as ReadConceptualSchemas, but for "&lt;name&gt;.msl" through
    /// ReadMappingSchemaText.
    /// </summary>
    internal static string ReadMappingSchemas(this DbContext @this, List<string> modelsName, string separator)
    {
        var stringBuilder = new StringBuilder();

        var first = true;
        foreach (var name in modelsName)
        {
            var content = @this.ReadMappingSchemaText(name + ".msl");
            if (!first) stringBuilder.AppendLine(separator);
            first = false;

            stringBuilder.Append(content);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Same lookup order and error handling as ReadConceptualSchemaText: disk path, then the
    /// context's assembly, then every loaded assembly.
    /// </summary>
    internal static string ReadMappingSchemaText(this DbContext @this, string name)
    {
        if (name.Contains("\\"))
        {
            if (File.Exists(name))
            {
                return File.ReadAllText(name);
            }
        }

        try
        {
            using (var resourceStream = @this.GetType().Assembly.GetManifestResourceStream(name))
            {
                if (resourceStream != null)
                {
                    using (var reader = new StreamReader(resourceStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (var i = 0; i < loadedAssemblies.Length; i++)
        {
            var loadedAssembly = loadedAssemblies[i];
            try
            {
                using (var resourceStream = loadedAssembly.GetManifestResourceStream(name))
                {
                    if (resourceStream != null)
                    {
                        using (var reader = new StreamReader(resourceStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        throw new Exception("Stream not found (Mapping).");
    }

    /// <summary>
    /// Returns the model name without its extension. The index points at the character just before
    /// ".msl", so null is returned when ".msl" is missing or starts the string.
    /// </summary>
    internal static string ResolveMappingFileName(this DbContext @this)
    {
        var connectionString = @this.Database.GetEntityConnection().ConnectionString;

        var index = connectionString.IndexOf(".msl", StringComparison.InvariantCulture) - 1;
        if (index > -1)
        {
            // For a "|.\" data-directory form, the name is the text between that marker and
            // ".msl". Trace for "x|.\Model.msl": the index is 8 and the marker is at 1, so
            // Substring(4, 5) gives "Model". That name is accepted only if it has no spaces or
            // slashes.
            var dataSource = connectionString.Substring(0, index).LastIndexOf("|.\\", StringComparison.InvariantCulture);
            string dataSourceName;
            if (dataSource != -1)
            {
                dataSourceName = connectionString.Substring(dataSource + 3, index - dataSource - 2).Trim();
                if (!dataSourceName.Contains(" ") && !dataSourceName.Contains("\\") && !dataSourceName.Contains("/"))
                {
                    return dataSourceName;
                }
            }

            var start = connectionString.Substring(0, index).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
            return connectionString.Substring(start, index - start + 1);
        }

        return null;
    }

    /// <summary>
    /// Precedence is the static ModelName, then a non-empty result from ModelNameFactory, then the
    /// mapping metadata. Any exception from the metadata step falls back to the connection string.
    /// An exception in that fallback is turned into the model-name-not-found error.
    /// </summary>
    internal static List<string> GetModelNames(this DbContext @this)
    {
        if (!string.IsNullOrEmpty(EntityFrameworkManager.ModelName))
        {
            return new List<string> { EntityFrameworkManager.ModelName };
        }

        if (EntityFrameworkManager.ModelNameFactory != null)
        {
            var modelName = EntityFrameworkManager.ModelNameFactory(@this);
            if (!string.IsNullOrEmpty(modelName))
            {
                return new List<string> { modelName };
            }
        }


        try
        {
            return @this.GetModelNamesFromMetadata();
        }
        catch
        {
            try
            {
                var modelName = @this.ResolveMappingFileName();
                return new List<string> { modelName };
            }
            catch
            {
                throw new Exception(ErrorMessages.ModelNameNotFoundMessage);
            }
        }
    }

    /// <summary>
    /// Collects one name per CSSpace (mapping) item that has a non-null SourceLocation, stripping
    /// ".msl". Items with no such property, or a null value, are skipped.
    /// </summary>
    internal static List<string> GetModelNamesFromMetadata(this DbContext @this)
    {
        var globalItems = DbContextExtensions.GetObjectContext(@this).MetadataWorkspace.GetItems(DataSpace.CSSpace).ToList();
        var list = new List<string>();

        // When the single-model flag is set and there are several mapping items, only the items
        // whose Identity equals the context type's simple name are kept. If none match, all items
        // are kept.
        if (EntityFrameworkManager.TmpForceDatabaseFirstSingleModel && globalItems.Count > 1)
        {
            var contextName = @this.GetType().Name;
            var globalItems2 = new List<GlobalItem>();
            foreach (var item in globalItems)
            {
                var contextName2 = (string)item.GetType().GetProperty("Identity", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy).GetValue(item, null);
                if (contextName == contextName2)
                {
                    globalItems2.Add(item);
                }
            }

            if (globalItems2.Count > 0)
            {
                globalItems = globalItems2;
            }
        }

        foreach (var globalItem in globalItems)
        {
            var sourceLocationProperty = globalItem.GetType().GetProperty("SourceLocation", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            if (sourceLocationProperty != null)
            {
                var sourceLocation = (string)sourceLocationProperty.GetValue(globalItem, null);
                if (sourceLocation != null)
                {
                    int index;
                    // A backslash path without assembly-style "Version=" or "PublicKeyToken=" text
                    // keeps its directory. ReadConceptualSchemaText and the other Read*SchemaText
                    // methods can then load "<path>.csdl" and the other schema files from disk.
                    if (sourceLocation.Contains("\\"))
                    {
                        if (!sourceLocation.Contains("Version=") && !sourceLocation.Contains("PublicKeyToken=")) // do not include System.Data.Entity.Design, etc..
                        {
                            index = sourceLocation.LastIndexOf("\\");
                            sourceLocation = sourceLocation.Substring(0, index + 1) + sourceLocation.Substring(index + 1).Replace(".msl", "");
                            list.Add(sourceLocation);
                            continue;
                        }
                    }

                    index = sourceLocation.LastIndexOf("/");
                    sourceLocation = sourceLocation.Substring(index + 1).Replace(".msl", "");
                    list.Add(sourceLocation);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Same extraction as the .csdl case, using ".ssdl", which is also five characters long, so the
    /// offset is again 4.
    /// </summary>
    internal static string GetStorageFileName(this DbContext @this)
    {
        var connectionString = @this.Database.GetEntityConnection().ConnectionString;

        var index = connectionString.IndexOf(".ssdl", StringComparison.InvariantCulture);
        if (index == -1)
            return null;

        index += 4;
        var start = connectionString.Substring(0, index).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(start, index - start + 1);
    }

    internal static Stream GetStorageFileStream(this DbContext @this)
    {
        var connectionString = @this.Database.GetEntityConnection().ConnectionString;

        var index = connectionString.IndexOf(".ssdl", StringComparison.InvariantCulture);
        if (index == -1)
            return null;

        index += 4;
        var start = connectionString.Substring(0, index).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        var assemblyResourceName = connectionString.Substring(start, index - start + 1);
        return @this.GetType().Assembly.GetManifestResourceStream(assemblyResourceName);
    }

    /// <summary>
    /// Same joining rules as ReadConceptualSchemas, but for "&lt;name&gt;.ssdl" through
    /// ReadStorageSchemaText.
    /// </summary>
    internal static string ReadStorageSchemas(this DbContext @this, List<string> modelsName, string separator)
    {
        var stringBuilder = new StringBuilder();

        var first = true;
        foreach (var name in modelsName)
        {
            var content = @this.ReadStorageSchemaText(name + ".ssdl");
            if (!first) stringBuilder.AppendLine(separator);
            first = false;

            stringBuilder.Append(content);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Same lookup order and error handling as the conceptual and mapping readers. The error
    /// message names Storage.
    /// </summary>
    internal static string ReadStorageSchemaText(this DbContext @this, string name)
    {
        if (name.Contains("\\"))
        {
            if (File.Exists(name))
            {
                return File.ReadAllText(name);
            }
        }

        try
        {
            using (var resourceStream = @this.GetType().Assembly.GetManifestResourceStream(name))
            {
                if (resourceStream != null)
                {
                    using (var reader = new StreamReader(resourceStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (var i = 0; i < loadedAssemblies.Length; i++)
        {
            var loadedAssembly = loadedAssemblies[i];
            try
            {
                using (var resourceStream = loadedAssembly.GetManifestResourceStream(name))
                {
                    if (resourceStream != null)
                    {
                        using (var reader = new StreamReader(resourceStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        throw new Exception("Stream not found (Storage).");
    }

    /// <summary>
    /// Checks for "&lt;modelName&gt;.csdl" only as a manifest resource, in the context's assembly
    /// and then in every loaded assembly. Unlike ReadConceptualSchemaText it does not try a disk
    /// path. Each stream it finds is disposed right after the check.
    /// </summary>
    internal static bool ConceptualModelExists(this DbContext @this, string modelName)
    {
        var name = modelName + ".csdl";

        try
        {
            using (var resourceStream = @this.GetType().Assembly.GetManifestResourceStream(name))
            {
                if (resourceStream != null)
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (var i = 0; i < loadedAssemblies.Length; i++)
        {
            var loadedAssembly = loadedAssemblies[i];
            try
            {
                using (var resourceStream = loadedAssembly.GetManifestResourceStream(name))
                {
                    if (resourceStream != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        return false;
    }
}
