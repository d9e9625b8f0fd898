using Z.EntityFramework.Extensions;
using System.Data.Common;
using System.IO;
using System.Xml.Serialization;
using System.Linq.Expressions;
internal static class XmlStringExtensions
{
  /// <summary>
  /// The single-type serializer constructor reuses a cached assembly; the reader starts at the string's first
  /// character.
  /// </summary>
  internal static T0 DeserializeXml<T0>(this string @this)
  {
    var serializer = new XmlSerializer(typeof(T0));
    var reader = new StringReader(@this);
    return (T0)serializer.Deserialize(reader);
  }
}
