internal static class StringExtensions
{
	/// <summary>
	/// Reads an object of type T0 from XML text. DTDs are prohibited and no resolver is set, so
	/// external entities are never fetched.
	/// </summary>
	internal static T0 Deserialize<T0>(this string @this)
	{
		// FromTypes is used instead of the constructor; the serializer for the one type is at
		// index 0.
		global::System.Xml.Serialization.XmlSerializer serializer = global::System.Xml.Serialization.XmlSerializer.FromTypes(new global::System.Type[] { typeof(T0) })[0];
		global::System.IO.StringReader reader = new global::System.IO.StringReader(@this);
		global::System.Xml.XmlReaderSettings settings = new global::System.Xml.XmlReaderSettings { DtdProcessing = global::System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
		return (T0)serializer.Deserialize(global::System.Xml.XmlReader.Create((global::System.IO.TextReader)reader, settings));
	}
}
