using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Represents a single column mapping.
    /// </summary>
    public class BasicColumnMapping<TEntity>: IAdvancedHolder
    {
        /// <summary>
        /// Gets an optional advanced configuration (can be null).
        /// </summary>
        public ColumnMapping<TEntity> Advanced
        {
            // Returns the same InnerMapping instance that every property of this class reads and
            // writes, so changes made through Advanced are visible through the basic properties
            // and the other way round.
            get { return InnerMapping; }
        }

        /// <inheritdoc />
        public BasicColumnMapping()
        {
        }

        /// <summary>
        /// Creates a new column mapping of a given column name for both source and destination.
        /// </summary>
        /// <param name="columnName">The name of the column.</param>
        public BasicColumnMapping(string columnName)
        {
            // Both names are set from the same argument, so a source member and a destination
            // column that share a name need only one string.
            DestinationName = columnName;
            // Properties that a constructor does not set stay at the defaults of ColumnMapping, so
            // a mapping built by name leaves the ordinals untouched.
            SourceName = columnName;
        }

        /// <summary>
        /// Creates a new column mapping of a given column name for both source and destination, and indicate if this is a primary key or not.
        /// If it is flagged as a primary key, the column will be handled specially for update and merge operations.
        /// </summary>
        /// <param name="columnName">The name of the column.</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey)
        {
            // Assignment order does not matter here: each property writes an independent field on
            // InnerMapping.
            DestinationName = columnName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = columnName;
        }

        /// <summary>
        /// Creates a new column mapping of a given name for both source and destination, and a given direction for the mapping.
        /// </summary>
        /// <param name="columnName">The name of the column.</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            // Direction decides whether values flow inbound, outbound or both through this column;
            // other properties keep the defaults of InnerMapping.
            DestinationName = columnName;
            Direction = direction;
            SourceName = columnName;
        }

        /// <summary>
        /// Creates a new column mapping of a given column name for both source and destination, and flag if it is a primary key or not, and a given direction for the mapping.
        /// </summary>
        /// <param name="columnName">The name of the column.</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationName = columnName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceName = columnName;
        }

        /// <summary>
        /// Creates a new column mapping of a given name for both source and destination.
        /// </summary>
        /// <param name="sourceName">The source name of the column.</param>
        /// <param name="destinationName">The destination name of the column.</param>
        public BasicColumnMapping(string sourceName, string destinationName)
        {
            // The source and destination names are kept apart, so a source member such as "Qty"
            // can feed a destination column with a different name such as "Quantity".
            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <inheritdoc />
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            // Mapping by ordinal only sets the ordinal properties; the name properties stay at
            // whatever InnerMapping holds by default.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }

        /// <inheritdoc />
        public BasicColumnMapping(int sourceOrdinal, string destinationName)
        {
            // A mixed mapping: the source is matched by position and the destination by name, so
            // both kinds of property can be set on one mapping.
            DestinationName = destinationName;
            SourceOrdinal = sourceOrdinal;
        }

        /// <inheritdoc />
        public BasicColumnMapping(string sourceName, int destinationOrdinal)
        {
            // Mirror of the previous overload: the source is matched by name and the destination
            // by position.
            DestinationOrdinal = destinationOrdinal;
            SourceName = sourceName;
        }

        /// <summary>
        /// Creates a new column mapping of a given name for both source and destination, and indicates wheter this is a primary key.
        /// If it is flagged as a primary key, the column will be handled specially for update and merge operations.
        /// </summary>
        /// <param name="sourceName">The source name of the column.</param>
        /// <param name="destinationName">The destination name of the column.</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
        }

        /// <inheritdoc />
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            // Same as the ordinal pair mapping, with the primary key flag added for update and
            // merge matching.
            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Creates a new column mapping of a given name for both source and destination, and a given direction for the flag.
        /// </summary>
        /// <param name="sourceName">The source name of the column.</param>
        /// <param name="destinationName">The destination name of the column.</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            DestinationName = destinationName;
            Direction = direction;
            SourceName = sourceName;
        }

        /// <inheritdoc />
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Creates a new column mapping of a given name for both source and destination, indicates if this is a primary key, and a given direction for the mapping.
        /// </summary>
        /// <param name="sourceName">The source name of the column.</param>
        /// <param name="destinationName">The destination name of the column.</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationName = destinationName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
        }

        /// <inheritdoc />
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to point the column for both source and destination.
        /// </summary>
        /// <param name="columnExpression">(ex: c => new {c.Column1})</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression)
        {
            // The same expression object is stored for both source and destination, so editing one
            // later through Advanced does not change the other reference.
            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to point the column for both source and destination. Also flags it is a primary key.
        /// If it is flagged as a primary key, the column will be handled specially for update and merge operations.
        /// </summary>
        /// <param name="columnExpression">(ex: c => new {c.Column1})</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey)
        {
            // With a shared expression, the primary key flag applies to the column the expression
            // selects on both sides.
            DestinationExpression = columnExpression;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = columnExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to point the column for both source and destination. Also set the direction for the mapping.
        /// </summary>
        /// <param name="columnExpression">(ex: c => new {c.Column1})</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            DestinationExpression = columnExpression;
            Direction = direction;
            SourceExpression = columnExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to point the column for both source and destination. Also flags it is a primary key and set the direction for the mapping.
        /// If it is flagged as a primary key, the column will be handled specially for update and merge operations.
        /// </summary>
        /// <param name="columnExpression">(ex: c => new {c.Column1})</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationExpression = columnExpression;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = columnExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to indicate the source column, and the ordinal for the destination column.
        /// </summary>
        /// <param name="sourceExpression">Source expression (ex: c => new {c.Column1})</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal)
        {
            // The source is selected by expression and the destination by position;
            // DestinationExpression stays unset in this overload.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to indicate the source column, and the ordinal for the destination column. Also indicates a primary key.
        /// If it is flagged as a primary key, the column will be handled specially for update and merge operations.
        /// </summary>
        /// <param name="sourceExpression">Source expression (ex: c => new {c.Column1})</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to indicate the source column, and the ordinal for the destination column. Also set the direction for the mapping.
        /// </summary>
        /// <param name="sourceExpression">Source expression (ex: c => new {c.Column1})</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to indicate the source column, and the ordinal for the destination column. Also indicates a primary key and set the direction for the mapping.
        /// If it is flagged as a primary key, the column will be handled specially for update and merge operations.
        /// </summary>
        /// <param name="sourceExpression">Source expression (ex: c => new {c.Column1})</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to indicate the source column, and the name for the destination column.
        /// </summary>
        /// <param name="sourceExpression">Source expression (ex: c => new {c.Column1})</param>
        /// <param name="destinationName">Name of the destination column.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName)
        {
            // The source is selected by expression and the destination by name;
            // DestinationExpression stays unset, so the name identifies the destination.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to indicate the source column, and the name for the destination column. Also indicates a primary key.
        /// If it is flagged as a primary key, the column will be handled specially for update and merge operations.
        /// </summary>
        /// <param name="sourceExpression">Source expression (ex: c => new {c.Column1})</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to indicate the source column, and the name for the destination column. Also set the direction for the mapping.
        /// </summary>
        /// <param name="sourceExpression">Source expression (ex: c => new {c.Column1})</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            DestinationName = destinationName;
            Direction = direction;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Creates a new column mapping using an expression to indicate the source column, and the name for the destination column. Also indicates a primary key and set the direction for the mapping.
        /// If it is flagged as a primary key, the column will be handled specially for update and merge operations.
        /// </summary>
        /// <param name="sourceExpression">Source expression (ex: c => new {c.Column1})</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="isPrimaryKey">Indicates the column is a primary key. If it is flagged as a primary key, the column will be handled specially for update and merge operations.</param>
        /// <param name="direction">Direction of the mapping, indicates which direction the data is transferred, either inbound, outbound, or both.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationName = destinationName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Gets or sets the expression (ex: c => c.Column1) indicating the column mapping destination column.
        /// </summary>
        public Expression<Func<TEntity, object>> DestinationExpression
        {
            // A pass-through to InnerMapping; this class keeps no state of its own beyond that
            // instance.
            get { return InnerMapping.DestinationExpression; }
            set { InnerMapping.DestinationExpression = value; }
        }

        /// <summary>
        /// Gets or sets the destination column name of the column mapping.
        /// </summary>
        public string DestinationName
        {
            // Writes to InternalDestinationName on InnerMapping; no validation is done here, so
            // null or empty names pass straight through.
            get { return InnerMapping.InternalDestinationName; }
            set { InnerMapping.InternalDestinationName = value; }
        }

        /// <summary>
        /// Gets or sets the destination order of the column mapping.
        /// </summary>
        public int DestinationOrdinal
        {
            // Writes to InternalDestinationOrdinal without any range check; a negative or
            // out-of-range ordinal is stored as given.
            get { return InnerMapping.InternalDestinationOrdinal; }
            set { InnerMapping.InternalDestinationOrdinal = value; }
        }

        /// <summary>
        /// Gets or sets the direction of the mapping, which direction the data is transferred through this column, either inbound, outbound, or both.
        /// </summary>
        public ColumnMappingDirectionType Direction
        {
            get { return InnerMapping.InternalDirection; }
            set { InnerMapping.InternalDirection = value; }
        }

        /// <summary>
        /// Gets or sets whether the column is a primary key.
        /// If it is flagged as a primary key, the column will be handled specially for update and merge operations.
        /// </summary>
        public bool IsPrimaryKey
        {
            // Stored on InnerMapping so the update and merge logic reads the flag through that
            // shared instance.
            get { return InnerMapping.InternalIsPrimaryKey; }
            set { InnerMapping.InternalIsPrimaryKey = value; }
        }

        /// <summary>
        /// Gets or sets the expression (ex: c => c.Column1) indicating the column mapping source column.
        /// </summary>
        public Expression<Func<TEntity, object>> SourceExpression
        {
            get { return InnerMapping.SourceExpression; }
            set { InnerMapping.SourceExpression = value; }
        }

        /// <summary>
        /// Gets or sets the source column name of the column mapping.
        /// </summary>
        public string SourceName
        {
            // Writes to InternalSourceName on InnerMapping, the same field that the single-name
            // constructors fill.
            get { return InnerMapping.InternalSourceName; }
            set { InnerMapping.InternalSourceName = value; }
        }

        /// <summary>
        /// Gets or sets the source order of the column mapping.
        /// </summary>
        public int SourceOrdinal
        {
            // Writes to InternalSourceOrdinal without any range check.
            get { return InnerMapping.InternalSourceOrdinal; }
            set { InnerMapping.InternalSourceOrdinal = value; }
        }

        /// <summary>
        /// Gets the optional advanced configuration (can be null).
        /// </summary>
        public object InternalAdvanced
        { get { return InnerMapping; } }

        /// <summary>
        /// Created at field initialization, before any constructor body runs, so every constructor
        /// and property can write through InnerMapping without a null check. The Advanced and
        /// InternalAdvanced getters can therefore never return null from this class, despite their
        /// summaries.
        /// </summary>
        internal ColumnMapping<TEntity> InnerMapping = new ColumnMapping<TEntity>();
    }
}
