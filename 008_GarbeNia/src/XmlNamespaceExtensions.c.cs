/*
 * Rebuilds an XElement tree with every element and attribute name reduced to its local name, and
 * drops namespace declarations. StripNamespaces recurses through child nodes via TransformNode;
 * non-element nodes are passed through. Attributes are filtered through ElementScope and
 * AttributeScope, which carry the element and the attribute under test into the predicates. The
 * node and attribute delegates are created on first use and kept in static fields.
 */
using System;
using System.Linq;
using System.Xml.Linq;

internal static class XmlNamespaceExtensions
{
    public static XElement StripNamespaces(this XElement element)
    {
        var scope = new ElementScope();
        scope.Element = element;
        // When the element has no attributes, null is supplied as content, which XElement ignores.
        return new XElement(scope.Element.Name.LocalName, new object[]{ scope.Element.Nodes().Select(TransformCache.CachedNodeTransform ?? (TransformCache.CachedNodeTransform = TransformCache.Instance.TransformNode)), (!scope.Element.HasAttributes) ? null : scope.Element.Attributes().Where(scope.IsKeptAttribute).Select(TransformCache.CachedAttributeTransform ?? (TransformCache.CachedAttributeTransform = TransformCache.Instance.CopyAttribute)) });
    }

    [global::System.Serializable]
    private sealed class TransformCache
    {
        internal static readonly TransformCache Instance = new TransformCache();

        internal static Func< XNode, XNode > CachedNodeTransform;
        internal static Func< XAttribute, XAttribute > CachedAttributeTransform;

        internal XNode TransformNode(XNode node)
        {
            if (node is XElement)
            {
                return (node as XElement).StripNamespaces();
            }

            return node;
        }

        internal XAttribute CopyAttribute(XAttribute attribute)
        {
            // Only the local name and the value are kept; the attribute's namespace is discarded.
            return new XAttribute(attribute.Name.LocalName, attribute.Value);
        }
    }

    private sealed class ElementScope
    {
        internal XElement Element;

        internal bool IsKeptAttribute(XAttribute attribute)
        {
            var scope = new AttributeScope();
            scope.Attribute = attribute;
            // An attribute survives when it is not an xmlns declaration and either has no
            // namespace or no other attribute shares its local name. With id and a:id, id is kept
            // and a:id is dropped, which avoids two attributes named id on the new element. With
            // a:id and b:id, both are dropped.
            return (!scope.Attribute.IsNamespaceDeclaration) && (scope.Attribute.Name.NamespaceName == "" || Element.Attributes().All(scope.IsNotSameNamedAttribute));
        }
    }

    private sealed class AttributeScope
    {
        internal XAttribute Attribute;

        internal bool IsNotSameNamedAttribute(XAttribute other)
        {
            // The attribute under test is compared to itself by reference, so it never counts as
            // its own conflict.
            return other == Attribute || Attribute.Name.LocalName != other.Name.LocalName;
        }
    }
}
