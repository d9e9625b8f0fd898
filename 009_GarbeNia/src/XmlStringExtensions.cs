using Z.EntityFramework.Extensions;
using System.Data.Common;
using System.IO;
using System.Xml.Serialization;
using System.Linq.Expressions;
internal static class XmlStringExtensions
{
  /// <summary>
  /// FromTypes builds a new serializer on each call; the reader starts at the string's first
  /// character.
  /// </summary>
  internal static T0 DeserializeXml<T0>(this string @this)
  {
    var serializer = XmlSerializer.FromTypes(new[] {
      typeof(T0)
    })[0];
    var reader = new StringReader(@this);
    return (T0)serializer.Deserialize(reader);
  }
}
