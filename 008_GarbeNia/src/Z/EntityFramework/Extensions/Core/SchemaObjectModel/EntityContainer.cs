/*
 * Describes an EDMX entity container as read and written by XmlSerializer. Name and
 * LazyLoadingEnabled come from attributes, while the entity sets and association sets come from
 * repeated child elements.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    #region EntityContainer class

    public class EntityContainer
    {
        /// <summary>
        /// XmlIgnore keeps these lookup dictionaries out of serialization, so they stay null after
        /// deserializing until code assigns them.
        /// </summary>
        [XmlIgnore]
        internal Dictionary<string, EntityContainerEntitySet> EntitySetIndex { get; set; }
        [XmlIgnore]
        internal Dictionary<string, EntityContainerAssociationSet> AssociationSetIndex { get; set; }
        [XmlIgnore]
        internal Dictionary<string, EntityContainerAssociationSet> AssociationSetEndIndex { get; set; }

        [XmlAttribute("Name")]
        public string Name;

        [XmlAttribute("LazyLoadingEnabled")] public bool LazyLoadingEnabled { get; set; }

        [XmlElement("EntitySet")]
        public List<EntityContainerEntitySet> EntitySets { get; set; }

        [XmlElement("AssociationSet")]
        public List<EntityContainerAssociationSet> AssociationSets { get; set; }
    }

    #endregion
}
