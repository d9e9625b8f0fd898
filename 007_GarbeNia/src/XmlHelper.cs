using System.Linq;
using System.Xml.Linq;

/// <summary>Helpers for the EDMX documents the model is read from.</summary>
internal static class XmlHelper
{
    /// <summary>
    /// A copy of the element with every namespace removed from the element names and attribute
    /// names (annotation:StoreGeneratedPattern becomes StoreGeneratedPattern). Namespace
    /// declarations are dropped; of two attributes that end with the same name, the first is kept.
    /// </summary>
    internal static XElement RemoveNamespaces(XElement element)
    {
        var result = new XElement(element.Name.LocalName);

        foreach (var attribute in element.Attributes().Where(x => !x.IsNamespaceDeclaration))
        {
            if (result.Attribute(attribute.Name.LocalName) == null)
            {
                result.Add(new XAttribute(attribute.Name.LocalName, attribute.Value));
            }
        }

        foreach (var node in element.Nodes())
        {
            if (node is XElement child)
            {
                result.Add(RemoveNamespaces(child));
            }
            else if (node is XText text)
            {
                result.Add(new XText(text.Value));
            }
        }

        return result;
    }
}
