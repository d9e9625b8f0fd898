using System;
using System.Xml;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions;

internal static class XmlStringExtensions
{
    internal static T DeserializeXml< T >(this string @this)
    {
        // The single-type constructor reuses the generated serializer assembly for T across calls.
        var serializer = new XmlSerializer(typeof(T));
        var reader = new StringReader(@this);
        // DTDs are rejected and no external resources are resolved while reading the text.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        return (T)(serializer.Deserialize(XmlReader.Create(reader, settings)));
    }
}
