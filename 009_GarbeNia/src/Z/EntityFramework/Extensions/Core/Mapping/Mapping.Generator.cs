/*
 * Describes a mapping document as classes shaped for System.Xml.Serialization. An
 * EntityContainerMapping holds entity-set and association-set mappings, which in turn hold type,
 * end and scalar-property mappings. Properties marked XmlAttribute or XmlElement are read and
 * written under the given names. Lists marked XmlElement appear as repeated child elements with no
 * wrapper element. Properties marked XmlIgnore carry references into the schema object model that
 * XmlSerializer neither writes nor sets, so they exist only in memory.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// Only Name, TypeName, StoreEntitySet and the EndProperty children reach XML. The two object
    /// references beside them are set by code only.
    /// </summary>
    public class AssociationSetMapping
    {
        private SchemaObjectModel.EntityContainerAssociationSet _ConceptualAssociationSet;
        [XmlIgnore]
        public SchemaObjectModel.EntityContainerAssociationSet ConceptualAssociationSet
        {
            get { return _ConceptualAssociationSet; }
            set { _ConceptualAssociationSet = value; }
        }

        /// <summary>
        /// StoreEntitySet holds the object and StoreEntitySetName holds the string. Nothing here
        /// keeps the two in step, so assigning one leaves the other as it was.
        /// </summary>
        private SchemaObjectModel.EntityContainerEntitySet _StoreEntitySet;
        [XmlIgnore]
        public SchemaObjectModel.EntityContainerEntitySet StoreEntitySet
        {
            get { return _StoreEntitySet; }
            set { _StoreEntitySet = value; }
        }

        private string _Name;
        [XmlAttribute("Name")]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _TypeName;
        [XmlAttribute("TypeName")]
        public string TypeName
        {
            get { return _TypeName; }
            set { _TypeName = value; }
        }

        /// <summary>
        /// The C# name differs from the XML name. An attribute called StoreEntitySet in the
        /// document lands in this string, not in the ignored StoreEntitySet property above.
        /// </summary>
        private string _StoreEntitySetName;
        [XmlAttribute("StoreEntitySet")]
        public string StoreEntitySetName
        {
            get { return _StoreEntitySetName; }
            set { _StoreEntitySetName = value; }
        }

        /// <summary>
        /// No initializer, so EndProperties is null on a newly constructed instance until it is
        /// assigned.
        /// </summary>
        private List<EndPropertyMapping> _EndProperties;
        [XmlElement("EndProperty")]
        public List<EndPropertyMapping> EndProperties
        {
            get { return _EndProperties; }
            set { _EndProperties = value; }
        }

    }

    /// <summary>
    /// Nests itself through ComplexProperties, so a complex property inside another becomes a
    /// ComplexProperty element inside its parent's element. ScalarProperty and ComplexProperty
    /// children are kept in two separate lists.
    /// </summary>
    public class ComplexPropertyMapping
    {
        /// <summary>
        /// Set in memory only; after deserialization it stays null until code assigns it.
        /// </summary>
        private SchemaEntityType _ComplexEntityType;
        [XmlIgnore]
        public SchemaEntityType ComplexEntityType
        {
            get { return _ComplexEntityType; }
            set { _ComplexEntityType = value; }
        }

        private string _Name;
        [XmlAttribute("Name")]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _TypeName;
        [XmlAttribute("TypeName")]
        public string TypeName
        {
            get { return _TypeName; }
            set { _TypeName = value; }
        }

        private List<ScalarPropertyMapping> _ScalarProperties;
        [XmlElement("ScalarProperty")]
        public List<ScalarPropertyMapping> ScalarProperties
        {
            get { return _ScalarProperties; }
            set { _ScalarProperties = value; }
        }

        private List<ComplexPropertyMapping> _ComplexProperties;
        [XmlElement("ComplexProperty")]
        public List<ComplexPropertyMapping> ComplexProperties
        {
            get { return _ComplexProperties; }
            set { _ComplexProperties = value; }
        }
    }

    /// <summary>
    /// Both the column name and the value are kept as raw attribute strings. No type conversion or
    /// check happens here.
    /// </summary>
    public class ConditionPropertyMapping
    {
        private string _Value;
        [XmlAttribute("Value")]
        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

        private string _ColumnName;
        [XmlAttribute("ColumnName")]
        public string ColumnName
        {
            get { return _ColumnName; }
            set { _ColumnName = value; }
        }
    }

    /// <summary>
    /// Combines a serialized list, ScalarProperties, with an in-memory list, ScalarAccessors, under
    /// one Name attribute.
    /// </summary>
    public class EndPropertyMapping
    {
        private SchemaObjectModel.EntityContainerAssociationSetEnd _ConceptualAssociationSetEnd;
        [XmlIgnore]
        public SchemaObjectModel.EntityContainerAssociationSetEnd ConceptualAssociationSetEnd
        {
            get { return _ConceptualAssociationSetEnd; }
            set { _ConceptualAssociationSetEnd = value; }
        }

        private List<ScalarAccessorMapping> _ScalarAccessors;
        [XmlIgnore]
        public List<ScalarAccessorMapping> ScalarAccessors
        {
            get { return _ScalarAccessors; }
            set { _ScalarAccessors = value; }
        }

        private string _Name;
        [XmlAttribute("Name")]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private List<ScalarPropertyMapping> _ScalarProperties;
        [XmlElement("ScalarProperty")]
        public List<ScalarPropertyMapping> ScalarProperties
        {
            get { return _ScalarProperties; }
            set { _ScalarProperties = value; }
        }

        /// <summary>
        /// XmlSerializer also calls this parameterless constructor, so ScalarAccessors is an empty
        /// list after both construction and deserialization. ScalarProperties gets no such setup
        /// and starts null.
        /// </summary>
        public EndPropertyMapping()
        {
            _ScalarAccessors = new List<ScalarAccessorMapping>();
        }
    }

    /// <summary>
    /// The top of the mapping tree in this file. It names the storage and the conceptual container
    /// as two attributes and holds its two child lists, neither of which is created by default.
    /// </summary>
    public class EntityContainerMapping
    {
        private string _StorageEntityContainer;
        [XmlAttribute("StorageEntityContainer")]
        public string StorageEntityContainer
        {
            get { return _StorageEntityContainer; }
            set { _StorageEntityContainer = value; }
        }

        private string _CdmEntityContainer;
        [XmlAttribute("CdmEntityContainer")]
        public string CdmEntityContainer
        {
            get { return _CdmEntityContainer; }
            set { _CdmEntityContainer = value; }
        }

        private List<EntitySetMapping> _EntitySetMappings;
        [XmlElement("EntitySetMapping")]
        public List<EntitySetMapping> EntitySetMappings
        {
            get { return _EntitySetMappings; }
            set { _EntitySetMappings = value; }
        }


        private List<AssociationSetMapping> _AssociationSetMappings;
        [XmlElement("AssociationSetMapping")]
        public List<AssociationSetMapping> AssociationSetMappings
        {
            get { return _AssociationSetMappings; }
            set { _AssociationSetMappings = value; }
        }
    }


    /// <summary>
    /// SchemaEntityTypes and IsConfigured are internal as well as XmlIgnore, and XmlSerializer only
    /// handles public members. IsConfigured starts false.
    /// </summary>
    public class EntitySetMapping
    {
        private List<SchemaObjectModel.SchemaEntityType> _SchemaEntityTypes;
        [XmlIgnore]
        internal List<SchemaObjectModel.SchemaEntityType> SchemaEntityTypes
        {
            get { return _SchemaEntityTypes; }
            set { _SchemaEntityTypes = value; }
        }

        private bool _IsConfigured;
        [XmlIgnore]
        internal bool IsConfigured
        {
            get { return _IsConfigured; }
            set { _IsConfigured = value; }
        }

        private SchemaObjectModel.EntityContainerEntitySet _ConceptualSet;
        [XmlIgnore]
        public SchemaObjectModel.EntityContainerEntitySet ConceptualSet
        {
            get { return _ConceptualSet; }
            set { _ConceptualSet = value; }
        }

        private string _Name;
        [XmlAttribute("Name")]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private List<EntityTypeMapping> _EntityTypeMappings;
        [XmlElement("EntityTypeMapping")]
        public List<EntityTypeMapping> EntityTypeMappings
        {
            get { return _EntityTypeMappings; }
            set { _EntityTypeMappings = value; }
        }

        /// <summary>
        /// Runs for both new and deserialized instances, so SchemaEntityTypes is never null unless
        /// it is reassigned. EntityTypeMappings is not initialized and starts null.
        /// </summary>
        public EntitySetMapping()
        {
            _SchemaEntityTypes = new List<SchemaObjectModel.SchemaEntityType>();
        }
    }
}
