/*
 * Finds Entity Framework model metadata for a DbContext: the conceptual (.csdl), mapping (.msl)
 * and storage (.ssdl) documents named in the entity connection string or in the metadata
 * workspace, and entity types of the context's model. GetModelNames picks base names by trying a
 * configured name, a factory, the workspace mapping items and finally the connection string. The
 * Concatenate methods add each extension to those names and read every document through the
 * matching Read method. Each Read method tries a file path, then the context's assembly resources,
 * then the resources of every loaded assembly, and throws when all of them fail.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal static class EntityMetadataLocator
{
    #region Model

    /// <summary>
    /// Looks the name up in the conceptual model's entity types. On a miss it calls RefreshModel
    /// and retries exactly once, so a stale cached model gets one chance to be rebuilt before the
    /// lookup fails with EntityTypeNotFoundMessage.
    /// </summary>
    internal static SchemaEntityType GetEntityType(this DbContext context, string tableName)
    {
        SchemaEntityType entityType;
        if (!context.GetModel().ConceptualModel.EntityTypeByName.TryGetValue(tableName, out entityType))
        {
            context.RefreshModel();
            if (!context.GetModel().ConceptualModel.EntityTypeByName.TryGetValue(tableName, out entityType))
            {
                throw new Exception(string.Format(ExceptionMessages.EntityTypeNotFoundMessage, tableName));
            }
        }
        return entityType;
    }

    internal static DbModel CreateDbModel(this DbContext context)
    {
        DbModel model = new DbModel();
        XDocument xd = ColumnMappingReader.GetXDocument(context);

        // XName lookups need the expanded "{namespace}local" form, so the root's default xmlns
        // value is wrapped in braces and put before each element name below.
        string prefix = "{" + xd.Root.Attribute("xmlns").Value + "}";
        // The pattern matches xmlns declarations, xsi attributes, attributes with a p0 to p9
        // prefix and customannotation attributes, each with an optional ":name" part and a quoted
        // value. Replacing the matches with nothing drops them from the serialized schema text.
        string xmlns = "xmlns(:\\w+)?=\"([^\"]+)\"|xsi(:\\w+)?=\"([^\"]+)\"|p[0-9](:\\w+)?=\"([^\"]+)\"|customannotation(:\\w+)?=\"([^\"]+)\"";
        // Takes the first child of Runtime/ConceptualModels, serializes it, removes the matched
        // attributes and turns " annotation:" into a plain space, which leaves those attributes
        // without a prefix.
        string xmlCsdl = Regex.Replace(xd.Root.Element(prefix + "Runtime").Element(prefix + "ConceptualModels").Elements().ElementAt(0).ToString(), xmlns, "").Replace(" annotation:", " ");

        // Does the same for the first child of Runtime/StorageModels, removing the " store:"
        // prefix instead.
        string xmlSsdl = Regex.Replace(xd.Root.Element(prefix + "Runtime").Element(prefix + "StorageModels").Elements().ElementAt(0).ToString(), xmlns, "").Replace(" store:", " ");

        return model;
    }

    #endregion Model

    #region Conceptual

    /// <summary>
    /// Cuts the file name out of the connection string. For "a/M.csdl" IndexOf gives 3, adding 4
    /// moves to the final "l" at 7, the last "/" before it is at 1 so the start is 2, and the
    /// length 7 - 2 + 1 = 6 yields "M.csdl". Only the first ".csdl" counts. Returns null when there
    /// is none, and starts at 0 when no "/" comes before it.
    /// </summary>
    internal static string GetCsdlFileName(this DbContext context)
    {
        var conn = context.Database.GetEntityConnection().ConnectionString;
        int endIndex = conn.IndexOf(".csdl", StringComparison.InvariantCulture);
        if (endIndex == -1) return null;
        endIndex += 4;
        int startIndex = conn.Substring(0, endIndex).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return conn.Substring(startIndex, endIndex - startIndex + 1);
    }

    /// <summary>
    /// Finds the name the same way as GetCsdlFileName but searches only the context's own assembly.
    /// GetManifestResourceStream returns null when no resource has that name, so the caller gets
    /// null either way.
    /// </summary>
    internal static Stream GetCsdlStream(this DbContext context)
    {
        var conn = context.Database.GetEntityConnection().ConnectionString;
        int endIndex = conn.IndexOf(".csdl", StringComparison.InvariantCulture);
        if (endIndex == -1) return null;
        endIndex += 4;
        int startIndex = conn.Substring(0, endIndex).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        var name = conn.Substring(startIndex, endIndex - startIndex + 1);
        return context.GetType().Assembly.GetManifestResourceStream(name);
    }

    /// <summary>
    /// Reads each base name with ".csdl" added and writes margin plus a line break between pieces,
    /// never before the first one. An empty list gives an empty string, and a name that cannot be
    /// found makes ReadCsdlContent throw.
    /// </summary>
    internal static string ConcatenateCsdlFiles(this DbContext context, List<string> csdlNames, string margin)
    {
        StringBuilder csdlStringBuilder = new StringBuilder();
        bool isFirst = true;
        foreach (var csdlName in csdlNames)
        {
            string csdlString = ReadCsdlContent(context, csdlName + ".csdl");
            if (!isFirst) csdlStringBuilder.AppendLine(margin);
            isFirst = false;
            csdlStringBuilder.Append(csdlString);
        }
        return csdlStringBuilder.ToString();
    }

    /// <summary>
    /// A name containing a backslash is treated as a file path only when that file exists.
    /// Otherwise it falls through to the resource search.
    /// </summary>
    internal static string ReadCsdlContent(this DbContext context, string csdlName)
    {
        if (csdlName.Contains("\\") && File.Exists(csdlName))
        {
            return File.ReadAllText(csdlName);
        }
        // try to use internal resource
        try
        {
            using (Stream stream = context.GetType().Assembly.GetManifestResourceStream(csdlName))
            {
                if (stream != null)
                {
                    using (StreamReader r = new StreamReader(stream))
                    {
                        return r.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception)
        {
            // do nothing
        }
        // Searches every assembly loaded in the AppDomain, the context's own included. An assembly
        // whose resource lookup throws is skipped, so one bad assembly does not end the search.
        Assembly[] asm = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < asm.Length; i++)
        {
            Assembly curAsm = asm[i];
            try
            {
                using (Stream stream = curAsm.GetManifestResourceStream(csdlName))
                {
                    if (stream != null)
                    {
                        using (StreamReader r = new StreamReader(stream))
                        {
                            return r.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }
        // Reached only when the file check and every resource lookup have failed.
        throw new Exception("Stream not found (Conceptual).");
    }

    #endregion Conceptual

    #region Mapping

    public static void ApplyConceptualModelXml(DbModel model, XDocument xCSDL)
    {
        ApplyConceptualModelXmlCore(null, model, xCSDL);
    }

    internal static void ApplyConceptualModelXmlCore(DbContext context, DbModel model, XDocument xCSDL = null)
    {
    }

    public static void ApplyStorageModelXml(DbModel model, XDocument xSSDL)
    {
        ApplyStorageModelXmlCore(null, model, xSSDL);
    }

    internal static void ApplyStorageModelXmlCore(DbContext context, DbModel model, XDocument xSSDL = null)
    {
    }

    public static void ApplyMappingModelXml(DbModel model, XDocument xMSL)
    {
        ApplyMappingModelXmlCore(null, model, xMSL);
    }

    internal static void ApplyMappingModelXmlCore(DbContext context, DbModel model, XDocument xMSL = null)
    {
    }

    internal static DbModel CreateEmptyModel(this DbContext context)
    {
        return new DbModel();
    }

    /// <summary>
    /// Works like GetCsdlFileName, but ".msl" is one character shorter, so the offset is 3. For
    /// "a/M.msl", 3 + 3 = 6 and start 2 give "M.msl".
    /// </summary>
    internal static string GetMslFileName(this DbContext context)
    {
        var conn = context.Database.GetEntityConnection().ConnectionString;
        int endIndex = conn.IndexOf(".msl", StringComparison.InvariantCulture);
        if (endIndex == -1) return null;
        endIndex += 3;
        int startIndex = conn.Substring(0, endIndex).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return conn.Substring(startIndex, endIndex - startIndex + 1);
    }

    /// <summary>
    /// Resolves the .msl name as in GetMslFileName and opens it only from the context's own
    /// assembly. Returns null when nothing matches.
    /// </summary>
    internal static Stream GetMappingStream(this DbContext context)
    {
        var conn = context.Database.GetEntityConnection().ConnectionString;
        int endIndex = conn.IndexOf(".msl", StringComparison.InvariantCulture);
        if (endIndex == -1) return null;
        endIndex += 3;
        int startIndex = conn.Substring(0, endIndex).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        var name = conn.Substring(startIndex, endIndex - startIndex + 1);
        return context.GetType().Assembly.GetManifestResourceStream(name);
    }

    /// <summary>
    /// Same joining rule as ConcatenateCsdlFiles, with ".msl" added to each name and
    /// ReadMappingContent doing the reads.
    /// </summary>
    internal static string ConcatenateMslFiles(this DbContext context, List<string> mslNames, string margin)
    {
        StringBuilder mslStringBuilder = new StringBuilder();
        bool isFirst = true;
        foreach (var mslName in mslNames)
        {
            string mslString = ReadMappingContent(context, mslName + ".msl");
            if (!isFirst) mslStringBuilder.AppendLine(margin);
            isFirst = false;
            mslStringBuilder.Append(mslString);
        }
        return mslStringBuilder.ToString();
    }

    /// <summary>
    /// Same lookup order as ReadCsdlContent: an existing file path, then the context's assembly,
    /// then every loaded assembly, and an exception when none of them has it.
    /// </summary>
    internal static string ReadMappingContent(this DbContext context, string mslName)
    {
        if (mslName.Contains("\\") && File.Exists(mslName))
        {
            return File.ReadAllText(mslName);
        }
        // try to use internal resource
        try
        {
            using (Stream stream = context.GetType().Assembly.GetManifestResourceStream(mslName))
            {
                if (stream != null)
                {
                    using (StreamReader r = new StreamReader(stream))
                    {
                        return r.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception)
        {
            // do nothing
        }
        Assembly[] asm = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < asm.Length; i++)
        {
            Assembly curAsm = asm[i];
            try
            {
                using (Stream stream = curAsm.GetManifestResourceStream(mslName))
                {
                    if (stream != null)
                    {
                        using (StreamReader r = new StreamReader(stream))
                        {
                            return r.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }
        throw new Exception("Stream not found (Mapping).");
    }

    #endregion Mapping

    #region Storage

    /// <summary>
    /// Same offset arithmetic as GetCsdlFileName, since ".ssdl" and ".csdl" are the same length.
    /// </summary>
    internal static string GetSsdlFileName(this DbContext context)
    {
        var conn = context.Database.GetEntityConnection().ConnectionString;
        int endIndex = conn.IndexOf(".ssdl", StringComparison.InvariantCulture);
        if (endIndex == -1) return null;
        endIndex += 4;
        int startIndex = conn.Substring(0, endIndex).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return conn.Substring(startIndex, endIndex - startIndex + 1);
    }

    internal static Stream GetSsdlStream(this DbContext context)
    {
        var conn = context.Database.GetEntityConnection().ConnectionString;
        int endIndex = conn.IndexOf(".ssdl", StringComparison.InvariantCulture);
        if (endIndex == -1) return null;
        endIndex += 4;
        int startIndex = conn.Substring(0, endIndex).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        var name = conn.Substring(startIndex, endIndex - startIndex + 1);
        return context.GetType().Assembly.GetManifestResourceStream(name);
    }

    /// <summary>
    /// Same joining rule as ConcatenateCsdlFiles, with ".ssdl" added to each name.
    /// </summary>
    internal static string ConcatenateSsdlFiles(this DbContext context, List<string> ssdlNames, string margin)
    {
        StringBuilder ssdlStringBuilder = new StringBuilder();
        bool isFirst = true;
        foreach (var ssdlName in ssdlNames)
        {
            string ssdlString = ReadStorageContent(context, ssdlName + ".ssdl");
            if (!isFirst) ssdlStringBuilder.AppendLine(margin);
            isFirst = false;
            ssdlStringBuilder.Append(ssdlString);
        }
        return ssdlStringBuilder.ToString();
    }

    /// <summary>
    /// Same lookup order as ReadCsdlContent, for storage documents.
    /// </summary>
    internal static string ReadStorageContent(this DbContext context, string ssdlName)
    {
        if (ssdlName.Contains("\\") && File.Exists(ssdlName))
        {
            return File.ReadAllText(ssdlName);
        }
        // try to use internal resource
        try
        {
            using (Stream stream = context.GetType().Assembly.GetManifestResourceStream(ssdlName))
            {
                if (stream != null)
                {
                    using (StreamReader r = new StreamReader(stream))
                    {
                        return r.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception)
        {
            // do nothing
        }
        Assembly[] asm = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < asm.Length; i++)
        {
            Assembly curAsm = asm[i];
            try
            {
                using (Stream stream = curAsm.GetManifestResourceStream(ssdlName))
                {
                    if (stream != null)
                    {
                        using (StreamReader r = new StreamReader(stream))
                        {
                            return r.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }
        throw new Exception("Stream not found (Storage).");
    }

    #endregion Storage

    #region Misc

    internal static string GetModelBaseName(this DbContext context)
    {
        var conn = context.Database.GetEntityConnection().ConnectionString;
        // endIndex points at the last character before ".msl". A value of -1 or less means ".msl"
        // is missing or sits at position 0.
        int endIndex = conn.IndexOf(".msl", StringComparison.InvariantCulture) - 1;
        if (endIndex <= -1) return null;

        // A "|.\" path is tried first. For "x|.\Model.msl", endIndex is 8 and pathIndex is 1, so
        // Substring(4, 5) gives "Model". The search uses the text before endIndex, so the marker
        // must come before the name's last character.
        int pathIndex = conn.Substring(0, endIndex).LastIndexOf("|.\\", StringComparison.InvariantCulture);
        if (pathIndex != -1)
        {
            string modelName = conn.Substring(pathIndex + 3, endIndex - pathIndex - 2).Trim();
            // A candidate holding a space or a path separator is rejected, and the code falls back
            // to the text after the last "/".
            if (!modelName.Contains(" ") && !modelName.Contains("\\") && !modelName.Contains("/"))
            {
                return modelName;
            }
        }

        int startIndex = conn.Substring(0, endIndex).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return conn.Substring(startIndex, endIndex - startIndex + 1);
    }

    internal static List<string> GetModelNames(this DbContext context)
    {
        // A non-empty EntityFrameworkManager.ModelName overrides everything. Next comes a
        // non-empty result from ModelNameFactory, then the workspace metadata, then the connection
        // string.
        if (!string.IsNullOrEmpty(EntityFrameworkManager.ModelName)) return new List<string> { EntityFrameworkManager.ModelName };

        if (EntityFrameworkManager.ModelNameFactory != null)
        {
            string modelName = EntityFrameworkManager.ModelNameFactory(context);
            if (!string.IsNullOrEmpty(modelName)) return new List<string> { modelName };
        }
        try
        {
            // Any exception from the metadata read moves on to parsing the connection string. If
            // that also throws, the generic ModelNameNotFoundMessage is thrown. An empty list from
            // the metadata is returned as it is.
            return GetModelNamesFromMetadata(context);
        }
        catch
        {
            try
            {
                string modelName = GetModelBaseName(context);
                return new List<string> { modelName };
            }
            catch
            {
                throw new Exception(ExceptionMessages.ModelNameNotFoundMessage);
            }
        }
    }

    internal static List<string> GetModelNamesFromMetadata(this DbContext context)
    {
        List<GlobalItem> cSpaceItems;
        List<String> ssdlNames = new List<String>();
        // The CSSpace items are the mapping items of the object context's MetadataWorkspace. Their
        // source locations name the .msl documents the base names come from.
        cSpaceItems = context.GetObjectContext().MetadataWorkspace.GetItems(DataSpace.CSSpace).ToList();

        if (cSpaceItems.Count > 0)
        {
            foreach (var item in cSpaceItems)
            {
                // SourceLocation is read through reflection with non-public and
                // flattened-hierarchy flags, and items without such a property are skipped.
                PropertyInfo propertySource = item.GetType().GetProperty("SourceLocation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                if (propertySource != null)
                {
                    string sourceLocationValue = (string)propertySource.GetValue(item, null);
                    if (sourceLocationValue != null)
                    {
                        // A location with a backslash and no assembly-identity markers is taken as
                        // a file path. Its directory is kept and only ".msl" is removed from the
                        // file name, so "C:\m\Model.msl" becomes "C:\m\Model". ReadMappingContent
                        // can then find it through File.Exists once the extension is added back.
                        if (sourceLocationValue.Contains("\\") && !sourceLocationValue.Contains("Version=") && !sourceLocationValue.Contains("PublicKeyToken="))
                        {
                            // path
                            int lastA = sourceLocationValue.LastIndexOf("\\");
                            sourceLocationValue = sourceLocationValue.Substring(0, lastA + 1) + sourceLocationValue.Substring(lastA + 1).Replace(".msl", "");
                            ssdlNames.Add(sourceLocationValue);
                            continue;
                        }
                        int last = sourceLocationValue.LastIndexOf("/");
                        sourceLocationValue = sourceLocationValue.Substring(last + 1).Replace(".msl", "");
                        ssdlNames.Add(sourceLocationValue);
                    }
                }
            }
        }
        return ssdlNames;
    }

    #endregion Misc

    #region HasResource

    /// <summary>
    /// Checks the same places as ReadCsdlContent except the file path: the context's assembly
    /// first, then every loaded assembly. Lookups that throw are ignored, and the method returns
    /// false instead of throwing when nothing is found.
    /// </summary>
    internal static bool ModelResourceExists(this DbContext context, string csdlName)
    {
        string name = csdlName + ".csdl";
        // try to use internal resource
        try
        {
            using (Stream stream = context.GetType().Assembly.GetManifestResourceStream(name))
            {
                if (stream != null)
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
            // do nothing
        }
        Assembly[] asm = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < asm.Length; i++)
        {
            Assembly curAsm = asm[i];
            try
            {
                using (Stream stream = curAsm.GetManifestResourceStream(name))
                {
                    if (stream != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }
        return false;
    }

    #endregion HasResource
}
