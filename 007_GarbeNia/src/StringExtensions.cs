internal static class StringExtensions
{
	/// <summary>
	/// Reads an object of type T0 from XML text. DTDs are prohibited and no resolver is set, so
	/// external entities are never fetched.
	/// </summary>
	internal static T0 Deserialize<T0>(this string @this)
	{
		// The constructor taking only a type is used; the runtime caches the serializer it
		// generates for that type.
		global::System.Xml.Serialization.XmlSerializer serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(T0));
		global::System.IO.StringReader reader = new global::System.IO.StringReader(@this);
		global::System.Xml.XmlReaderSettings settings = new global::System.Xml.XmlReaderSettings { DtdProcessing = global::System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
		return (T0)serializer.Deserialize(global::System.Xml.XmlReader.Create(reader, settings));
	}
}
