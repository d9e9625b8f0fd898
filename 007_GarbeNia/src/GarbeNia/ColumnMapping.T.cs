using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>A column mapping of the entity type TEntity.</summary>
    public class ColumnMapping<TEntity> : ColumnMapping
    {
        public ColumnMapping()
        {
        }

        public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
            : base(sourceName, destinationName, direction)
        {
        }
    }
}
