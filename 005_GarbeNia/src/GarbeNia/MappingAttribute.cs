using System;

namespace GarbeNia
{
    /// <summary>
    /// Names the destination column of a mapped member whose type (or enum field) carries it, for
    /// mappings made with a destination expression.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Field, AllowMultiple = false)]
    public class MappingAttribute : Attribute
    {
        public MappingAttribute()
        {
        }

        public MappingAttribute(string name)
        {
            Name = name;
        }

        /// <summary>The destination column name.</summary>
        public string Name { get; set; }
    }
}
