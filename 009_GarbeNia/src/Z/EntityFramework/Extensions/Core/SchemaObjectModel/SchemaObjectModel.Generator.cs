/*
 * Defines a typed wrapper that finds a property of a SchemaEntityType from a lambda such as x =>
 * x.Name. It also defines enum type and member classes shaped for XmlSerializer. Enum members are
 * read from repeated Member elements, and their Name and Value stay strings. The enum's CLR Type
 * is marked XmlIgnore and is set in memory only.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq.Expressions;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    public class SchemaEntityType<T>
    {
        private SchemaEntityType _Info;
        public SchemaEntityType Info
        {
            get { return _Info; }
            set { _Info = value; }
        }

        /// <summary>
        /// Takes the member name that GetPropertyOrField gives for the lambda and searches
        /// Info.Properties for an entry with an equal Name. String == is ordinal and
        /// case-sensitive. Info must be assigned first, or the dereference throws
        /// NullReferenceException.
        /// </summary>
        public Property Property(Expression<Func<T, object>> propertyExpression)
        {
            var name = LambdaMemberExtensions.GetPropertyOrField(propertyExpression).Name;

            return Info.Properties.Find(i => i.Name == name);
        }

    }

    public class SchemaEnumMember
    {
        private string _Name;
        [XmlAttribute("Name")]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _Value;
        [XmlAttribute("Value")]
        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

    }

    public class SchemaEnumType
    {

        private Type _Type;
        [XmlIgnore]
        public Type Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        private string _Name;
        [XmlAttribute("Name")]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// Read as an xs:boolean, so the attribute must be true, false, 1 or 0. When the attribute
        /// is absent, IsFlags stays false.
        /// </summary>
        private bool _IsFlags;
        [XmlAttribute("IsFlags")]
        public bool IsFlags
        {
            get { return _IsFlags; }
            set { _IsFlags = value; }
        }

        /// <summary>
        /// The underlying type is kept only as its name. It is not resolved to a Type in this
        /// class.
        /// </summary>
        private string _UnderlyingTypeName;
        [XmlAttribute("UnderlyingType")]
        public string UnderlyingTypeName
        {
            get { return _UnderlyingTypeName; }
            set { _UnderlyingTypeName = value; }
        }

        private List<SchemaEnumMember> _Members;
        [XmlElement("Member")]
        public List<SchemaEnumMember> Members
        {
            get { return _Members; }
            set { _Members = value; }
        }

    }

}
