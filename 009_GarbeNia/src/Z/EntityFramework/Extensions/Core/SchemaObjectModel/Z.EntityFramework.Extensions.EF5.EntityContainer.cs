/*
 * Object model for an entity container element read with XmlSerializer: the container with its
 * name, lazy-loading flag, entity sets and association sets, and each association set with its
 * ends. Members marked XmlAttribute or XmlElement are filled from the XML. Members marked
 * XmlIgnore (the lookup dictionaries, resolved association and entity-set objects, mappings and
 * state flags) are never read or written by the serializer. They stay null or false until
 * something assigns them. All members are plain get/set wrappers with no validation.
 */
namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    public class EntityContainer
    {
        /// <summary>
        /// String-keyed lookup of entity sets. It is not serialized and is not filled by anything
        /// in these classes.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, EntityContainerEntitySet> entitySetLookup;

        private System.Collections.Generic.Dictionary<string, EntityContainerAssociationSet> associationSetLookup;

        /// <summary>
        /// A second string-keyed dictionary of association sets, separate from associationSetLookup
        /// so the same sets can be reached by a different key. Like the others, it is empty (null)
        /// until assigned.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, EntityContainerAssociationSet> associationSetRoleLookup;

        /// <summary>
        /// A public field rather than a property. XmlSerializer still binds it to the "Name"
        /// attribute.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name;

        /// <summary>
        /// Stays false when the LazyLoadingEnabled attribute is absent, because the serializer only
        /// sets it when the attribute is present.
        /// </summary>
        private bool lazyLoadingEnabled;

        private System.Collections.Generic.List<EntityContainerEntitySet> entitySets;

        private System.Collections.Generic.List<EntityContainerAssociationSet> associationSets;

        [System.Xml.Serialization.XmlIgnore]
        internal System.Collections.Generic.Dictionary<string, EntityContainerEntitySet> EntitySetLookup
        {
            get
            {
                return this.entitySetLookup;
            }

            set
            {
                this.entitySetLookup = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        internal System.Collections.Generic.Dictionary<string, EntityContainerAssociationSet> AssociationSetLookup
        {
            get
            {
                return this.associationSetLookup;
            }

            set
            {
                this.associationSetLookup = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        internal System.Collections.Generic.Dictionary<string, EntityContainerAssociationSet> AssociationSetRoleLookup
        {
            get
            {
                return this.associationSetRoleLookup;
            }

            set
            {
                this.associationSetRoleLookup = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute("LazyLoadingEnabled")]
        public bool LazyLoadingEnabled
        {
            get
            {
                return this.lazyLoadingEnabled;
            }

            set
            {
                this.lazyLoadingEnabled = value;
            }
        }

        /// <summary>
        /// XmlElement on a list without a wrapper means each EntitySet child element directly under
        /// the container becomes one item. There is no enclosing collection element.
        /// </summary>
        [System.Xml.Serialization.XmlElement("EntitySet")]
        public System.Collections.Generic.List<EntityContainerEntitySet> EntitySets
        {
            get
            {
                return this.entitySets;
            }

            set
            {
                this.entitySets = value;
            }
        }

        /// <summary>
        /// Each AssociationSet child element becomes one entry, in document order.
        /// </summary>
        [System.Xml.Serialization.XmlElement("AssociationSet")]
        public System.Collections.Generic.List<EntityContainerAssociationSet> AssociationSets
        {
            get
            {
                return this.associationSets;
            }

            set
            {
                this.associationSets = value;
            }
        }
    }

    /// <summary>
    /// One association set from the container. It keeps the XML names alongside slots for the
    /// resolved relationship and its mapping.
    /// </summary>
    public class EntityContainerAssociationSet
    {
        /// <summary>
        /// Six independent runtime flags, not serialized. These classes only store them and attach
        /// no meaning or ordering to them.
        /// </summary>
        private bool isFirstStateSet;
        private bool isSecondStateSet;
        private bool isThirdStateSet;
        private bool isFourthStateSet;
        private bool isFifthStateSet;
        private bool isSixthStateSet;
        /// <summary>
        /// Runtime link to the storage mapping for this set. It is null until assigned.
        /// </summary>
        private Z.EntityFramework.Extensions.Core.Mapping.AssociationSetMapping associationSetMapping;
        private Relationship association;
        private string name;
        private string associationName;
        private System.Collections.Generic.List<EntityContainerAssociationSetEnd> ends;

        [System.Xml.Serialization.XmlIgnore]
        internal bool IsFirstStateSet
        {
            get
            {
                return this.isFirstStateSet;
            }

            set
            {
                this.isFirstStateSet = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        internal bool IsSecondStateSet
        {
            get
            {
                return this.isSecondStateSet;
            }

            set
            {
                this.isSecondStateSet = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        internal bool IsThirdStateSet
        {
            get
            {
                return this.isThirdStateSet;
            }

            set
            {
                this.isThirdStateSet = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        internal bool IsFourthStateSet
        {
            get
            {
                return this.isFourthStateSet;
            }

            set
            {
                this.isFourthStateSet = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        internal bool IsFifthStateSet
        {
            get
            {
                return this.isFifthStateSet;
            }

            set
            {
                this.isFifthStateSet = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        internal bool IsSixthStateSet
        {
            get
            {
                return this.isSixthStateSet;
            }

            set
            {
                this.isSixthStateSet = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Z.EntityFramework.Extensions.Core.Mapping.AssociationSetMapping AssociationSetMapping
        {
            get
            {
                return this.associationSetMapping;
            }

            set
            {
                this.associationSetMapping = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Relationship Association
        {
            get
            {
                return this.association;
            }

            set
            {
                this.association = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Raw text of the Association attribute. The Association property holds the resolved
        /// Relationship object, and nothing in this class keeps the two in step.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Association")]
        public string AssociationName
        {
            get
            {
                return this.associationName;
            }

            set
            {
                this.associationName = value;
            }
        }

        /// <summary>
        /// Each End child element becomes one entry. Order follows the document, which is what
        /// index-based lookups of ends rely on.
        /// </summary>
        [System.Xml.Serialization.XmlElement("End")]
        public System.Collections.Generic.List<EntityContainerAssociationSetEnd> Ends
        {
            get
            {
                return this.ends;
            }

            set
            {
                this.ends = value;
            }
        }
    }

    /// <summary>
    /// One end of an association set. It pairs the XML Role and EntitySet names with slots for the
    /// resolved entity set, relationship end and end mapping.
    /// </summary>
    public class EntityContainerAssociationSetEnd
    {
        private EntityContainerEntitySet entitySet;
        private RelationshipEnd associationEnd;
        private Z.EntityFramework.Extensions.Core.Mapping.EndPropertyMapping associationEndMapping;
        private string role;
        private string entitySetName;

        /// <summary>
        /// Resolved entity set object. EntitySetName holds only the attribute text, and this stays
        /// null until set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public EntityContainerEntitySet EntitySet
        {
            get
            {
                return this.entitySet;
            }

            set
            {
                this.entitySet = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public RelationshipEnd AssociationEnd
        {
            get
            {
                return this.associationEnd;
            }

            set
            {
                this.associationEnd = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Z.EntityFramework.Extensions.Core.Mapping.EndPropertyMapping AssociationEndMapping
        {
            get
            {
                return this.associationEndMapping;
            }

            set
            {
                this.associationEndMapping = value;
            }
        }

        /// <summary>
        /// The Role attribute. Role strings are what end-matching code compares against
        /// relationship ends.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Role")]
        public string Role
        {
            get
            {
                return this.role;
            }

            set
            {
                this.role = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute("EntitySet")]
        public string EntitySetName
        {
            get
            {
                return this.entitySetName;
            }

            set
            {
                this.entitySetName = value;
            }
        }
    }
}
