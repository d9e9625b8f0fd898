/*
 * Rebuilds an element tree using only local names, so the copy carries no namespaces.
 */
using System.Collections;
using System.Collections.Generic;
using Z.EntityFramework.Extensions;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Linq.Expressions;
internal static class XElementExtensions
{
  public static XElement WithoutNamespaceDeclarations(this XElement element)
  {
    // Namespace declarations are dropped, and a qualified attribute is kept only when no other
    // attribute shares its local name, so with p:id and id only id remains.
    return new XElement(element.Name.LocalName, new object[2]{element.Nodes().Select(node => node is XElement ? ((XElement)node).WithoutNamespaceDeclarations() : node), element.HasAttributes ? element.Attributes().Where(attribute => attribute.IsNamespaceDeclaration == false && (attribute.Name.NamespaceName == "" || element.Attributes().All(other => other == attribute || other.Name.LocalName != attribute.Name.LocalName))).Select(attribute => new XAttribute(attribute.Name.LocalName, attribute.Value)) : default(IEnumerable<XAttribute>)});
  }
}
