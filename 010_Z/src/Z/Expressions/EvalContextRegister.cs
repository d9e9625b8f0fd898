/*
 * Fills this context's alias tables with a built-in set of names that evaluated code can refer to.
 * RegisterDefaultAliasSafe passes Enumerable and Queryable for extension-method registration and
 * Math for static-member registration. It drops the static-member entry named E, then registers a
 * list of core value, collection, text, regex, tuple and expression types.
 * RegisterDefaultAliasUnsafe first runs RegisterDefaultAliasSafe and then adds types that reach
 * the console, the environment, the file system, reflection and emit, threads, sockets, data
 * access, XML and this library's own Eval and EvalManager.
 */
using System;
using System.Linq;

namespace Z.Expressions;

// EvalContextRegister
public partial class EvalContext
{
    #region Methods

    public void RegisterDefaultAliasSafe()
    {
        // Enumerable supplies the LINQ operators for in-memory sequences and Queryable those for
        // IQueryable sources; both classes are also registered as types further down.
        RegisterExtensionMethod(typeof(System.Linq.Enumerable));
        RegisterExtensionMethod(typeof(System.Linq.Queryable));

        // Math has a public constant named E among its static members, so registering them can put
        // an "E" key in AliasStaticMembers.
        RegisterStaticMember(typeof(System.Math));
        // Removing the key right after means a bare E in code is not bound to Math.E through this
        // table; TryRemove does nothing if no such key exists.
        AliasStaticMembers.TryRemove("E", out _);

        // C# keyword types, passed as their runtime types, for example int as System.Int32.
        RegisterType(typeof(bool));
        RegisterType(typeof(byte));
        RegisterType(typeof(char));
        RegisterType(typeof(decimal));
        RegisterType(typeof(double));
        RegisterType(typeof(int));
        RegisterType(typeof(float));
        RegisterType(typeof(long));
        RegisterType(typeof(object));
        RegisterType(typeof(sbyte));
        RegisterType(typeof(short));
        RegisterType(typeof(string));
        RegisterType(typeof(uint));
        RegisterType(typeof(ulong));
        RegisterType(typeof(ushort));
        RegisterType(typeof(Exception));
        RegisterType(typeof(OverflowException));
        // Array, Delegate and Enum are abstract base classes, registered as types so their static
        // members can be named rather than instances created.
        RegisterType(typeof(Array));
        RegisterType(typeof(DateTime));
        RegisterType(typeof(DateTimeOffset));
        RegisterType(typeof(Delegate));
        RegisterType(typeof(Enum));
        RegisterType(typeof(System.EventArgs));
        RegisterType(typeof(System.Dynamic.ExpandoObject));
        RegisterType(typeof(System.Math));
        RegisterType(typeof(System.TimeZoneInfo));
        RegisterType(typeof(System.Collections.ArrayList));
        RegisterType(typeof(System.Collections.Hashtable));
        RegisterType(typeof(System.Collections.IEnumerable));
        // Generic collections are registered as open definitions such as Dictionary<,> and List<>,
        // without fixed type arguments.
        RegisterType(typeof(System.Collections.Generic.Dictionary<,>));
        RegisterType(typeof(System.Collections.Generic.SortedDictionary<,>));
        RegisterType(typeof(System.Collections.Generic.HashSet<>));
        RegisterType(typeof(System.Collections.Generic.IEnumerable<>));
        RegisterType(typeof(System.Collections.Generic.KeyValuePair<,>));
        RegisterType(typeof(System.Collections.Generic.ICollection<>));
        RegisterType(typeof(System.Collections.Generic.List<>));
        RegisterType(typeof(System.Collections.Generic.Queue<>));
        RegisterType(typeof(System.Collections.Generic.Stack<>));
        RegisterType(typeof(System.Linq.IQueryable<>));
        RegisterType(typeof(System.Linq.Queryable));
        RegisterType(typeof(System.Linq.Enumerable));
        RegisterType(typeof(System.Linq.Expressions.Expression<>));
        RegisterType(typeof(System.Linq.Expressions.Expression));
        RegisterType(typeof(System.Text.Encoding));
        RegisterType(typeof(System.Text.StringBuilder));
        RegisterType(typeof(System.StringComparer));
        RegisterType(typeof(System.Text.RegularExpressions.Regex));
        RegisterType(typeof(System.Text.RegularExpressions.RegexOptions));
        // The non-generic Tuple class holds the Create factory methods; the eight generic
        // definitions that follow cover arities one to eight.
        RegisterType(typeof(System.Tuple));
        RegisterType(typeof(System.Tuple<>));
        RegisterType(typeof(System.Tuple<,>));
        RegisterType(typeof(System.Tuple<,,>));
        RegisterType(typeof(System.Tuple<,,,>));
        RegisterType(typeof(System.Tuple<,,,,>));
        RegisterType(typeof(System.Tuple<,,,,,>));
        RegisterType(typeof(System.Tuple<,,,,,,>));
        RegisterType(typeof(System.Tuple<,,,,,,,>));
        RegisterType(typeof(System.Text.RegularExpressions.Match));
    }

    /// <summary>
    /// Adds far-reaching types on top of the set from RegisterDefaultAliasSafe, so code evaluated
    /// with these aliases can name classes that read and write files, open sockets, start threads,
    /// inspect or emit code and touch the console and process environment.
    /// </summary>
    public void RegisterDefaultAliasUnsafe()
    {
        // Runs first, so every alias from the smaller set is present before the additional types
        // are registered.
        RegisterDefaultAliasSafe();

        RegisterType(typeof(System.Console));
        RegisterType(typeof(System.Environment));
        RegisterType(typeof(System.Uri));
        RegisterType(typeof(System.Globalization.Calendar));
        RegisterType(typeof(System.Globalization.CultureInfo));
        RegisterType(typeof(System.Globalization.RegionInfo));
        RegisterType(typeof(System.Globalization.TextInfo));
        // File-system and stream types, including GZipStream for compressed streams.
        RegisterType(typeof(System.IO.Directory));
        RegisterType(typeof(System.IO.DirectoryInfo));
        RegisterType(typeof(System.IO.File));
        RegisterType(typeof(System.IO.FileInfo));
        RegisterType(typeof(System.IO.FileStream));
        RegisterType(typeof(System.IO.Path));
        RegisterType(typeof(System.IO.Stream));
        RegisterType(typeof(System.IO.StreamReader));
        RegisterType(typeof(System.IO.StreamWriter));
        RegisterType(typeof(System.IO.Compression.GZipStream));
        // Type, Assembly and the reflection info classes, plus the Emit builders that can define
        // new assemblies, types and methods at run time.
        RegisterType(typeof(System.Type));
        RegisterType(typeof(System.Reflection.Assembly));
        RegisterType(typeof(System.Reflection.ConstructorInfo));
        RegisterType(typeof(System.Reflection.FieldInfo));
        RegisterType(typeof(System.Reflection.MemberInfo));
        RegisterType(typeof(System.Reflection.MethodInfo));
        RegisterType(typeof(System.Reflection.PropertyInfo));
        RegisterType(typeof(System.Reflection.Emit.AssemblyBuilder));
        RegisterType(typeof(System.Reflection.Emit.MethodBuilder));
        RegisterType(typeof(System.Reflection.Emit.TypeBuilder));
        RegisterType(typeof(System.Resources.ResourceManager));
        // Threading primitives; the Task and Parallel types are registered further down.
        RegisterType(typeof(System.Threading.ReaderWriterLockSlim));
        RegisterType(typeof(System.Threading.Semaphore));
        RegisterType(typeof(System.Threading.Thread));
        RegisterType(typeof(System.Threading.WaitHandle));
        // Socket-level networking types for TCP and UDP.
        RegisterType(typeof(System.Net.Sockets.NetworkStream));
        RegisterType(typeof(System.Net.Sockets.Socket));
        RegisterType(typeof(System.Net.Sockets.TcpClient));
        RegisterType(typeof(System.Net.Sockets.TcpListener));
        RegisterType(typeof(System.Net.Sockets.UdpClient));
        // In-memory data tables and the provider-neutral ADO.NET base classes for commands,
        // connections, adapters and readers.
        RegisterType(typeof(System.Data.DataColumn));
        RegisterType(typeof(System.Data.DataRow));
        RegisterType(typeof(System.Data.DataSet));
        RegisterType(typeof(System.Data.DataTable));
        RegisterType(typeof(System.Data.DataView));
        RegisterType(typeof(System.Data.Common.DbCommand));
        RegisterType(typeof(System.Data.Common.DbConnection));
        RegisterType(typeof(System.Data.Common.DbDataAdapter));
        RegisterType(typeof(System.Data.Common.DbDataReader));
        RegisterType(typeof(System.Data.Common.DbProviderFactory));
        // Both the DOM-style System.Xml classes and the LINQ to XML classes, followed by schema,
        // serialization and XPath types.
        RegisterType(typeof(System.Xml.XmlAttribute));
        RegisterType(typeof(System.Xml.XmlDocument));
        RegisterType(typeof(System.Xml.XmlElement));
        RegisterType(typeof(System.Xml.XmlNode));
        RegisterType(typeof(System.Xml.XmlReader));
        RegisterType(typeof(System.Xml.XmlWriter));
        RegisterType(typeof(System.Xml.Linq.XAttribute));
        RegisterType(typeof(System.Xml.Linq.XDocument));
        RegisterType(typeof(System.Xml.Linq.XElement));
        RegisterType(typeof(System.Xml.Linq.XName));
        RegisterType(typeof(System.Xml.Linq.XNamespace));
        RegisterType(typeof(System.Xml.Linq.XNode));
        RegisterType(typeof(System.Xml.Linq.XText));
        RegisterType(typeof(System.Xml.Schema.XmlSchema));
        RegisterType(typeof(System.Xml.Schema.XmlSchemaSet));
        RegisterType(typeof(System.Xml.Schema.XmlSchemaValidator));
        RegisterType(typeof(System.Xml.Serialization.XmlSerializer));
        RegisterType(typeof(System.Xml.XPath.XPathDocument));
        RegisterType(typeof(System.Xml.XPath.XPathExpression));
        RegisterType(typeof(System.Xml.XPath.XPathNavigator));
        RegisterType(typeof(System.Collections.Generic.SortedSet<>));
        RegisterType(typeof(System.Linq.ParallelEnumerable));
        RegisterType(typeof(System.Threading.LazyInitializer));
        RegisterType(typeof(System.Threading.SpinLock));
        RegisterType(typeof(System.Threading.Tasks.Parallel));
        RegisterType(typeof(System.Threading.Tasks.Task));
        RegisterType(typeof(System.Threading.Tasks.Task<>));
        RegisterType(typeof(System.Data.CommandType));
        // This library's own Eval and EvalManager types, so evaluated code can name them too.
        RegisterType(typeof(EvalManager));
        RegisterType(typeof(Eval));
    }

    #endregion
}
