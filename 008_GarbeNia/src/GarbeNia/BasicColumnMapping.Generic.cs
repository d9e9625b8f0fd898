using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Configures a column mapping index with the source and then the destination.
    /// </summary>
    public class BasicColumnMapping<TEntity> : ColumnMappingBase
    {
        /// <summary>
        /// Every public property of this class reads and writes through this one ColumnMapping
        /// instance, so a value set here and a value set via Advanced are the same value. Replacing
        /// this field after construction would drop anything the constructors already stored.
        /// </summary>
        internal ColumnMapping<TEntity> AdvancedMapping = new ColumnMapping<TEntity>();

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        public BasicColumnMapping()
        {
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class. Bulk Operation native column construction.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        public BasicColumnMapping(string columnName)
        {
            // A single column name fills both sides, so the source member and the destination
            // column are expected to share that name. Use the two-name overload when they differ.
            DestinationName = columnName;
            SourceName = columnName;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey)
        {
            // Same name on both sides. The key flag is stored next to the names on the shared
            // advanced mapping.
            DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            // Same name on both sides, with the direction stored on the shared mapping. The key
            // flag keeps the default of its backing field.
            DestinationName = columnName;
            SourceName = columnName;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Same name on both sides, with both the key flag and the direction given explicitly.
            DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceName">Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        public BasicColumnMapping(string sourceName, string destinationName)
        {
            // The destination is set before the source, the same order used by every other
            // constructor. Each assignment writes a different field, so the order changes no
            // result.
            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal.</param>
        /// <param name="destinationOrdinal">The destination ordinal.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            // Ordinal mapping fills only the ordinal fields, so both names stay at their defaults.
            // Whatever reads the mapping has to tell a name mapping from an ordinal mapping,
            // because an int ordinal is never null.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal.</param>
        /// <param name="destinationName">Name of the destination.</param>
        public BasicColumnMapping(int sourceOrdinal, string destinationName)
        {
            // This mixes addressing modes, a source position with a destination name. Only one
            // field per side is set and the others keep their defaults.
            DestinationName = destinationName;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceName">Name of the source.</param>
        /// <param name="destinationOrdinal">The destination ordinal.</param>
        public BasicColumnMapping(string sourceName, int destinationOrdinal)
        {
            // This is the mirror of the previous overload: a source name with a destination
            // position.
            DestinationOrdinal = destinationOrdinal;
            SourceName = sourceName;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceName">Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            // Separate source and destination names, marked as key or not.
            DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal.</param>
        /// <param name="destinationOrdinal">The destination ordinal.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            // Positional mapping on both sides, marked as key or not.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceName">Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            // Separate source and destination names with an explicit direction.
            DestinationName = destinationName;
            SourceName = sourceName;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal.</param>
        /// <param name="destinationOrdinal">The destination ordinal.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // Positional mapping on both sides with an explicit direction.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceName">Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // This is the fullest name-based form, setting every field the name-based overloads
            // expose.
            DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal.</param>
        /// <param name="destinationOrdinal">The destination ordinal.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // This is the fullest ordinal-based form, setting every field the ordinal-based
            // overloads expose.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="columnExpression">The column expression.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression)
        {
            // The same expression instance is stored on both sides, so a member such as x => x.Id
            // names both the source value and the destination column.
            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="columnExpression">The column expression.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey)
        {
            // One expression is shared by both sides and marked as key or not.
            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="columnExpression">The column expression.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            // One expression is shared by both sides, with an explicit direction.
            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="columnExpression">The column expression.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // One expression is shared by both sides, with both the key flag and the direction.
            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceExpression">The source expression.</param>
        /// <param name="destinationOrdinal">The destination ordinal.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal)
        {
            // The source value comes from an entity expression and is written to a destination
            // column chosen by position. DestinationExpression stays at its default.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceExpression">The source expression.</param>
        /// <param name="destinationOrdinal">The destination ordinal.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            // A source expression is paired with a destination position and marked as key or not.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceExpression">The source expression.</param>
        /// <param name="destinationOrdinal">The destination ordinal.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // A source expression is paired with a destination position, with an explicit
            // direction.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceExpression">The source expression.</param>
        /// <param name="destinationOrdinal">The destination ordinal.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // A source expression is paired with a destination position, with both the key flag
            // and the direction.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceExpression">The source expression.</param>
        /// <param name="destinationName">Name of the destination.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName)
        {
            // The source value comes from an entity expression and the destination column is
            // chosen by name. DestinationExpression stays at its default.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceExpression">The source expression.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            // A source expression is paired with a destination name and marked as key or not.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceExpression">The source expression.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            // A source expression is paired with a destination name, with an explicit direction.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
            Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the BasicColumnMapping class.
        /// </summary>
        /// <param name="sourceExpression">The source expression.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="isPrimaryKey">The is primary key.</param>
        /// <param name="direction">The direction.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // A source expression is paired with a destination name, with both the key flag and
            // the direction.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Gets or sets the destination expression.
        /// </summary>
        public Expression<Func<TEntity, object>> DestinationExpression
        {
            // This holds no state of its own and only delegates to AdvancedMapping, like each
            // property below.
            get { return AdvancedMapping.DestinationExpression; }
            set { AdvancedMapping.DestinationExpression = value; }
        }

        /// <summary>
        /// Gets or sets the name of the destination.
        /// </summary>
        public string DestinationName
        {
            // This maps onto the advanced mapping's DestinationNameValue field rather than onto a
            // property of the same name.
            get { return AdvancedMapping.DestinationNameValue; }
            set { AdvancedMapping.DestinationNameValue = value; }
        }

        /// <summary>
        /// Gets or sets the destination ordinal.
        /// </summary>
        public int DestinationOrdinal
        {
            // The backing field is an int, so an unset ordinal reads back as the int default
            // rather than as "absent".
            get { return AdvancedMapping.DestinationOrdinalValue; }
            set { AdvancedMapping.DestinationOrdinalValue = value; }
        }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        public ColumnMappingDirectionType Direction
        {
            // Direction is kept only on the advanced mapping. Setting it here and through Advanced
            // affects the same value.
            get { return AdvancedMapping.DirectionValue; }
            set { AdvancedMapping.DirectionValue = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is primary key.
        /// </summary>
        public bool IsPrimaryKey
        {
            // The backing field is a bool, so a mapping built without a key flag reads back as
            // false.
            get { return AdvancedMapping.IsPrimaryKeyValue; }
            set { AdvancedMapping.IsPrimaryKeyValue = value; }
        }

        /// <summary>
        /// Gets or sets the source expression.
        /// </summary>
        public Expression<Func<TEntity, object>> SourceExpression
        {
            get { return AdvancedMapping.SourceExpression; }
            set { AdvancedMapping.SourceExpression = value; }
        }

        /// <summary>
        /// Gets or sets the name of the source.
        /// </summary>
        public string SourceName
        {
            get { return AdvancedMapping.SourceNameValue; }
            set { AdvancedMapping.SourceNameValue = value; }
        }

        /// <summary>
        /// Gets or sets the source ordinal.
        /// </summary>
        public int SourceOrdinal
        {
            get { return AdvancedMapping.SourceOrdinalValue; }
            set { AdvancedMapping.SourceOrdinalValue = value; }
        }

        /// <summary>
        /// Gets the column mapping.
        /// </summary>
        public ColumnMapping<TEntity> Advanced
        {
            get
            {
                // This returns the live instance, not a copy, so changes made through it show up
                // in this object's properties.
                return AdvancedMapping;
            }
        }

        /// <summary>
        /// Gets the underlying column mapping.
        /// </summary>
        public object InternalAdvanced
        {
            // This is the same instance as Advanced, typed as object so callers can hold it
            // without naming TEntity.
            get { return AdvancedMapping; }
        }
    }
}
