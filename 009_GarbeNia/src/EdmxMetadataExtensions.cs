/*
 * Locates and reads the Entity Framework model metadata of a DbContext: the conceptual (.csdl),
 * storage (.ssdl) and mapping (.msl) parts. Model names come from EntityFrameworkManager settings,
 * then the metadata workspace, then the connection string. The Concatenate methods add each
 * extension to a model name and pass it to a Read method. Each Read method tries a disk path, then
 * the context's assembly resources, then every loaded assembly. The Get...FileName and
 * Get...Stream methods instead cut a resource name directly out of the entity connection string.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Metadata.Edm;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal static class EdmxMetadataExtensions
{
    /// <summary>
    /// Looks up the conceptual entity type by name in the model's index. On a miss it calls
    /// RefreshModel and retries once, and only a second miss throws the formatted not-found
    /// exception.
    /// </summary>
    internal static SchemaEntityType GetConceptualEntityType(this DbContext nRontextInstance, string pEntityTypeName)
    {
        SchemaEntityType entitySchema;
        if (!nRontextInstance.GetModel().ConceptualModel.Index_EntityTypes_Name.TryGetValue(pEntityTypeName, out entitySchema))
        {
            nRontextInstance.RefreshModel();

            if (!nRontextInstance.GetModel().ConceptualModel.Index_EntityTypes_Name.TryGetValue(pEntityTypeName, out entitySchema))
            {
                throw new Exception(String.Format(ErrorMessages.EntityTypeNotFoundMessage, pEntityTypeName));
            }
        }
        return entitySchema;
    }

    /// <summary>
    /// Reads the context's EDMX document and takes the first child element under
    /// Runtime/ConceptualModels and under Runtime/StorageModels as XML text. It strips
    /// namespace-style attributes and prefixes from both, then returns a newly constructed DbModel.
    /// </summary>
    internal static DbModel CreateDbModel(this DbContext nRontextInstance)
    {
        var result = new DbModel();

        var SchemaInfo = SqlColumnMappings.GetEdmxDocument(nRontextInstance);
        // Element names in the EDMX are namespaced, so the root's default xmlns value is wrapped
        // in braces to form the XName prefix that the Element lookups need, e.g. "{ns}Runtime".
        var ns = "{" + SchemaInfo.Root.Attribute("xmlns").Value + "}";
        // Each alternative matches one attribute with its double-quoted value: xmlns, xsi, "p"
        // plus one digit, or customannotation, each with an optional ":prefix". Regex.Replace
        // removes the whole attribute text.
        var pattern = @"xmlns(:\w+)?=""([^""]+)""|xsi(:\w+)?=""([^""]+)""|p[0-9](:\w+)?=""([^""]+)""|customannotation(:\w+)?=""([^""]+)""";

        var contextUnderlyingConceptualModelXMLStringRaw = SchemaInfo.Root.Element(ns + "Runtime").Element(ns + "ConceptualModels").Elements().ElementAt(0).ToString();
        var endPointClean = Regex.Replace(contextUnderlyingConceptualModelXMLStringRaw, pattern, "");
        // Only occurrences preceded by a space are changed, which is where attribute names start,
        // so "annotation:" is dropped from attribute names without touching element names.
        endPointClean = endPointClean.Replace(" annotation:", " ");

        var contextUnderlyingDBStorageModelRaw = SchemaInfo.Root.Element(ns + "Runtime").Element(ns + "StorageModels").Elements().ElementAt(0).ToString();
        var cleanContextUnderlyingDBStorageModelString = Regex.Replace(contextUnderlyingDBStorageModelRaw, pattern, "");
        // Same treatment as the conceptual text, but for the "store:" prefix on storage-model
        // attributes.
        cleanContextUnderlyingDBStorageModelString = cleanContextUnderlyingDBStorageModelString.Replace(" store:", " ");

        return result;
    }

    internal static string GetCsdlFileName(this DbContext nRontextInstance)
    {
        var connectionString = nRontextInstance.Database.GetEntityConnection().ConnectionString;
        var index = connectionString.IndexOf(".csdl", StringComparison.InvariantCulture);
        if (index == -1)
        {
            return null;
        }
        var ss = index + 4;
        var iFrom = connectionString.Substring(0, ss).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(iFrom, ss - iFrom + 1);
    }

    /// <summary>
    /// Derives the same name as GetCsdlFileName but opens it as a manifest resource of the
    /// context's own assembly only. It yields null when the extension is absent or no resource has
    /// that exact name; the caller owns and must dispose the stream.
    /// </summary>
    internal static System.IO.Stream GetCsdlStream(this DbContext nRontextInstance)
    {
        var connectionString = nRontextInstance.Database.GetEntityConnection().ConnectionString;
        var index = connectionString.IndexOf(".csdl", StringComparison.InvariantCulture);
        if (index == -1)
        {
            return null;
        }
        var ss = index + 4;
        var iFrom = connectionString.Substring(0, ss).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        var fileName = connectionString.Substring(iFrom, ss - iFrom + 1);
        return nRontextInstance.GetType().Assembly.GetManifestResourceStream(fileName);
    }

    /// <summary>
    /// Reads each model's conceptual text by appending ".csdl" to the name and joins the results.
    /// The separator plus a line break goes between entries, never before the first. An empty list
    /// yields an empty string, and any unreadable name makes the whole call throw.
    /// </summary>
    internal static string ConcatenateCsdl(this DbContext nRontextInstance, List<string> names, string separator)
    {
        var output = new System.Text.StringBuilder();
        var first = true;
        foreach (var name in names)
        {
            var csdl = nRontextInstance.ReadCsdlText(name + ".csdl");
            if (!first)
            {
                output.AppendLine(separator);
            }
            first = false;
            output.Append(csdl);
        }

        return output.ToString();
    }

    /// <summary>
    /// Returns the first text found from three sources in order: a disk file, a manifest resource
    /// of the context's assembly, then each assembly loaded in the current AppDomain. Exceptions
    /// during resource lookups are swallowed so one failing assembly does not end the search; the
    /// exception below is thrown only when every source misses.
    /// </summary>
    internal static string ReadCsdlText(this DbContext nRontextInstance, string filename)
    {
        // A backslash marks a disk path, the form GetModelNamesFromWorkspace produces for
        // file-based metadata. If the file does not exist, the search falls through to the
        // resource lookups.
        if (filename.Contains(@"\"))
        {
            //read the content directory from the file path.
            //verify that it exists

            if (System.IO.File.Exists(filename))
            {
                return System.IO.File.ReadAllText(filename);
            }
        }

        try
        {
            using (var s = nRontextInstance.GetType().Assembly.GetManifestResourceStream(filename))
            {
                if (s != null)
                {
                    using (var reader = new System.IO.StreamReader(s))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception)
        {
        }


        // Resource names must match exactly, so "M.csdl" is only found in an assembly that
        // embedded a resource under that exact name.
        Assembly[] asmbs = AppDomain.CurrentDomain.GetAssemblies();

        for (var i = 0; i < asmbs.Length; i++)
        {
            var asm = asmbs[i];

            try
            {
                using (var s = asm.GetManifestResourceStream(filename))
                {
                    if (s != null)
                    {
                        using (var reader = new System.IO.StreamReader(s))
                        {
                            return reader.ReadToEnd();
                        }
                    }

                }
            }
            catch (Exception)
            {
            }
        }

        throw new Exception("Stream not found (Conceptual).");
    }

    /// <summary>
    /// Public entry that forwards to the core with a null DbContext, so it can be called with only
    /// a DbModel and an XDocument.
    /// </summary>
    public static void ConfigureConceptualModel(DbModel model, XDocument contextDocument)
    {
        ConfigureConceptualModelCore(null, model, contextDocument);
    }

    internal static void ConfigureConceptualModelCore(DbContext context, DbModel model, XDocument contextDocument = null)
    {
    }


    /// <summary>
    /// Storage-model counterpart of ConfigureConceptualModel, also passing a null context.
    /// </summary>
    public static void ConfigureStorageModel(DbModel model, XDocument contextDocument)
    {
        ConfigureStorageModelCore(null, model, contextDocument);
    }

    internal static void ConfigureStorageModelCore(DbContext context, DbModel model, XDocument contextDocument = null)
    {
    }


    /// <summary>
    /// Mapping-model counterpart of ConfigureConceptualModel, also passing a null context.
    /// </summary>
    public static void ConfigureMappingModel(DbModel model, XDocument contextDocument)
    {
        ConfigureMappingModelCore(null, model, contextDocument);
    }

    internal static void ConfigureMappingModelCore(DbContext context, DbModel model, XDocument contextDocument = null)
    {
    }


    internal static DbModel CreateEmptyDbModel(this DbContext nRontextInstance)
    {
        var result = new DbModel();
        return result;
    }

    internal static string GetMslFileName(this DbContext nRontextInstance)
    {
        var connectionString = nRontextInstance.Database.GetEntityConnection().ConnectionString;
        var index = connectionString.IndexOf(".msl", StringComparison.InvariantCulture);
        if (index == -1)
        {
            return null;
        }
        var ss = index + 3;
        var iFrom = connectionString.Substring(0, ss).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(iFrom, ss - iFrom + 1);
    }

    /// <summary>
    /// Mapping counterpart of GetCsdlStream; it probes only the context's assembly and returns null
    /// on any miss.
    /// </summary>
    internal static System.IO.Stream GetMslStream(this DbContext nRontextInstance)
    {
        var connectionString = nRontextInstance.Database.GetEntityConnection().ConnectionString;
        var index = connectionString.IndexOf(".msl", StringComparison.InvariantCulture);
        if (index == -1)
        {
            return null;
        }
        var ss = index + 3;
        var iFrom = connectionString.Substring(0, ss).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        var fileName = connectionString.Substring(iFrom, ss - iFrom + 1);
        return nRontextInstance.GetType().Assembly.GetManifestResourceStream(fileName);
    }

    /// <summary>
    /// Mapping counterpart of ConcatenateCsdl: names get ".msl" appended and are read through
    /// ReadMslText, with the same separator placement.
    /// </summary>
    internal static string ConcatenateMsl(this DbContext nRontextInstance, List<string> names, string separator)
    {
        var output = new System.Text.StringBuilder();
        var first = true;
        foreach (var name in names)
        {
            var msl = nRontextInstance.ReadMslText(name + ".msl");
            if (!first)
            {
                output.AppendLine(separator);
            }
            first = false;
            output.Append(msl);
        }

        return output.ToString();
    }

    /// <summary>
    /// Same three-step search as ReadCsdlText (disk path, context assembly, all loaded assemblies),
    /// throwing with a mapping-specific message when all of them miss.
    /// </summary>
    internal static string ReadMslText(this DbContext nRontextInstance, string filename)
    {
        if (filename.Contains("\\"))
        {
            //read the content directory from the file path.
            //verify that it exists

            if (System.IO.File.Exists(filename))
            {
                return System.IO.File.ReadAllText(filename);
            }

        }

        try
        {
            using (var s = nRontextInstance.GetType().Assembly.GetManifestResourceStream(filename))
            {
                if (s != null)
                {
                    using (var reader = new System.IO.StreamReader(s))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        Assembly[] asmbs = AppDomain.CurrentDomain.GetAssemblies();

        for (var i = 0; i < asmbs.Length; i++)
        {
            var asm = asmbs[i];

            try
            {
                using (var s = asm.GetManifestResourceStream(filename))
                {
                    if (s != null)
                    {
                        using (var reader = new System.IO.StreamReader(s))
                            return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        throw new Exception("Stream not found (Mapping).");
    }

    /// <summary>
    /// Returns the model name without extension, with ss as the index of the character just before
    /// ".msl". A value of -1 or less means the extension is missing or starts the string, and null
    /// is returned. A "|.\" relative path is tried first: for "x|.\M.msl" ss is 4 and sf is 1, so
    /// Substring(4, 1) gives "M".
    /// </summary>
    internal static string GetModelName(this DbContext nRontextInstance)
    {
        var connectionString = nRontextInstance.Database.GetEntityConnection().ConnectionString;
        var ss = connectionString.IndexOf(".msl", StringComparison.InvariantCulture) - 1;
        string fileName;
        if (ss <= -1)
        {
            return null;
        }

        var sf = connectionString.Substring(0, ss).LastIndexOf("|.\\", StringComparison.InvariantCulture);

        if (sf != -1)
        {
            // The cut starts after the three marker characters and runs through index ss
            // inclusive. The name is accepted only if it has no space or path separator; otherwise
            // the slash-based cut below is used.
            fileName = connectionString.Substring(sf + 3, ss - sf - 2).Trim();

            if (!fileName.Contains(" ") && !fileName.Contains(@"\") && !fileName.Contains("/"))
            {
                return fileName;
            }
        }

        Int32 iFrom;

        iFrom = connectionString.Substring(0, ss).LastIndexOf("/", StringComparison.InvariantCulture) + 1;

        return connectionString.Substring(iFrom, ss - iFrom + 1);
    }

    /// <summary>
    /// Chooses model names in priority order: a non-empty EntityFrameworkManager.ModelName, then a
    /// non-empty ModelNameFactory result, then the workspace mapping items, then the
    /// connection-string parse. An empty list from the workspace is returned as it is and does not
    /// fall through.
    /// </summary>
    internal static List<string> GetModelNames(this DbContext nRontextInstance)
    {
        if (!string.IsNullOrEmpty(EntityFrameworkManager.ModelName))
        {
            return new List<string>() { EntityFrameworkManager.ModelName };
        }

        if (EntityFrameworkManager.ModelNameFactory != null)
        {
            var modelName = EntityFrameworkManager.ModelNameFactory(nRontextInstance);

            if (!string.IsNullOrEmpty(modelName))
            {
                return new List<string>() { modelName };
            }
        }

        try
        {
            return GetModelNamesFromWorkspace(nRontextInstance);
        }
        catch
        {
            try
            {
                var name = GetModelName(nRontextInstance);
                // A null from GetModelName, when the connection string has no ".msl", is still
                // returned inside the list.
                return new List<string>() { name };
            }
            catch
            {
                throw new Exception(ErrorMessages.ModelNameNotFoundMessage);
            }
        }
    }

    /// <summary>
    /// Reads each CSSpace (mapping) item's SourceLocation through reflection, including non-public
    /// properties, and turns it into a name the Concatenate methods can extend. Items lacking the
    /// property or with a null value are skipped, so the list can be shorter than the item count.
    /// </summary>
    internal static List<string> GetModelNamesFromWorkspace(this DbContext nRontextInstance)
    {
        var list = new List<string>();

        var globalItems = nRontextInstance.GetObjectContext().MetadataWorkspace.GetItems(DataSpace.CSSpace).ToList();

        if (globalItems.Count <= 0)
        {
            return list;
        }

        foreach (var obj in globalItems)
        {
            var pinfo = obj.GetType().GetProperty("SourceLocation", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);

            if (pinfo != null)
            {
                var value = (String)pinfo.GetValue(obj, null);

                if (value != null)
                {
                    // A backslash with no assembly-identity markers is treated as a disk path. The
                    // directory is kept and ".msl" is removed from the file part, so "C:\m\M.msl"
                    // becomes "C:\m\M" and the Read methods later look for "C:\m\M.csdl" on disk.
                    if (value.Contains("\\") && !value.Contains("Version=") && !value.Contains("PublicKeyToken="))
                    {
                        //most probably a file
                        var lastIndex = value.LastIndexOf("\\");

                        value = value.Substring(0, lastIndex + 1) + value.Substring(lastIndex + 1).Replace(".msl", "");
                        list.Add(value);
                    }
                    else
                    {
                        var lastIndex = value.LastIndexOf("/");
                        value = value.Substring(lastIndex + 1).Replace(".msl", "");
                        list.Add(value);
                    }
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Storage counterpart of GetCsdlFileName. ".ssdl" has the same length as ".csdl", so ss =
    /// index + 4 again lands on the final "l".
    /// </summary>
    internal static string GetSsdlFileName(this DbContext nRontextInstance)
    {
        var connectionString = nRontextInstance.Database.GetEntityConnection().ConnectionString;
        var index = connectionString.IndexOf(".ssdl", StringComparison.InvariantCulture);
        if (index == -1)
        {
            return null;
        }
        var ss = index + 4;
        var iFrom = connectionString.Substring(0, ss).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(iFrom, ss - iFrom + 1);
    }

    /// <summary>
    /// Storage counterpart of GetCsdlStream, looking only in the context's assembly and returning
    /// null on any miss.
    /// </summary>
    internal static System.IO.Stream GetSsdlStream(this DbContext nRontextInstance)
    {
        var connectionString = nRontextInstance.Database.GetEntityConnection().ConnectionString;
        Int32 index = connectionString.IndexOf(".ssdl", StringComparison.InvariantCulture);
        if (index == -1)
        {
            return null;
        }
        Int32 ss = index + 4;
        int iFrom = connectionString.Substring(0, ss).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        string fileName = connectionString.Substring(iFrom, ss - iFrom + 1);
        return nRontextInstance.GetType().Assembly.GetManifestResourceStream(fileName);
    }

    /// <summary>
    /// Storage counterpart of ConcatenateCsdl, appending ".ssdl" to each name before reading it
    /// through ReadSsdlText.
    /// </summary>
    internal static string ConcatenateSsdl(this DbContext nRontextInstance, List<string> names, string separator)
    {
        var output = new System.Text.StringBuilder();
        var first = true;
        foreach (var name in names)
        {
            var ssdl = nRontextInstance.ReadSsdlText(name + ".ssdl");
            if (!first)
            {
                output.AppendLine(separator);
            }

            first = false;
            output.Append(ssdl);
        }

        return output.ToString();
    }

    /// <summary>
    /// Same disk, context assembly and loaded assemblies search as ReadCsdlText, with a
    /// storage-specific message when nothing is found.
    /// </summary>
    internal static string ReadSsdlText(this DbContext nRontextInstance, string filename)
    {
        if (filename.Contains("\\"))
        {
            //read the content directory from the file path.
            //verify that it exists

            if (System.IO.File.Exists(filename))
            {
                return System.IO.File.ReadAllText(filename);
            }

        }

        try
        {
            using (var s = nRontextInstance.GetType().Assembly.GetManifestResourceStream(filename))
            {
                if (s != null)
                {
                    using (var reader = new System.IO.StreamReader(s))
                    {
                        return reader.ReadToEnd();
                    }
                }

            }
        }
        catch (Exception)
        {
        }

        Assembly[] asmbs = AppDomain.CurrentDomain.GetAssemblies();

        for (var i = 0; i < asmbs.Length; i++)
        {
            var asm = asmbs[i];

            try
            {
                using (var s = asm.GetManifestResourceStream(filename))
                {
                    if (s != null)
                    {
                        using (var reader = new System.IO.StreamReader(s))
                            return reader.ReadToEnd();
                    }
                }

            }
            catch (Exception)
            {
            }
        }


        throw new Exception("Stream not found (Storage).");
    }

    /// <summary>
    /// Checks whether a conceptual model resource exists in the context's assembly or any loaded assembly.
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    internal static bool HasCsdlResource(this DbContext nRontextInstance, string filename)
    {
        // Callers pass the bare model name because the extension is appended here. Unlike
        // ReadCsdlText, no disk path is checked, and a matching resource is only opened to test
        // that it exists.
        var fileName = filename + ".csdl";

        try
        {
            using (var s = nRontextInstance.GetType().Assembly.GetManifestResourceStream(fileName))
            {
                if (s != null)
                {
                    return true;
                }

            }
        }
        catch (Exception)
        {
        }

        Assembly[] asmbs = AppDomain.CurrentDomain.GetAssemblies();

        for (var i = 0; i < asmbs.Length; i++)
        {
            try
            {
                var asm = asmbs[i];

                using (var s = asm.GetManifestResourceStream(fileName))
                {
                    if (s != null)
                    {
                        return true;
                    }

                }
            }
            catch (Exception)
            {
            }
        }

        return false;
    }
}
