using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Represents a column mapping between the source and the destination in the database.
    /// </summary>
    /// <typeparam name="TEntity">The type of the class modeling the table.</typeparam>
    public class ColumnMapping<TEntity> : ColumnMapping
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        public ColumnMapping()
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        public ColumnMapping(string columnName)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The global ColumnMappingBuilder has already run on this instance above. Values
            // assigned from here on override anything the builder set for the same members.
            // Members not assigned in a constructor, such as IsPrimaryKey and Direction here, keep
            // the builder's values.
            this.DestinationName = columnName;
            this.SourceName = columnName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        public ColumnMapping(string columnName, bool isPrimaryKey)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The single name is used for both ends. For example, "Id" maps source column Id to
            // destination column Id.
            this.DestinationName = columnName;
            this.SourceName = columnName;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Only names and Direction are set. IsPrimaryKey keeps whatever the global builder
            // left, or its default.
            this.DestinationName = columnName;
            this.SourceName = columnName;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The global builder ran first, so this key flag and direction win over any defaults
            // it applied.
            this.DestinationName = columnName;
            this.SourceName = columnName;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceName">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        public ColumnMapping(string sourceName, string destinationName)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The destination is assigned before the source. Because the name setters are
            // separate, the order does not affect either value.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Ordinals are taken as given, with no range check. A negative value other than -1 is
            // stored as is.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        public ColumnMapping(int sourceOrdinal, string destinationName)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Mixed form: the source is identified by position and the destination by name.
            this.DestinationName = destinationName;
            this.SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceName">Name of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        public ColumnMapping(string sourceName, int destinationOrdinal)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Mixed form: the source is identified by name and the destination by position.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceName = sourceName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceName">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // IsPrimaryKey is assigned after the names. The key flag therefore overrides any value
            // the global builder set.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Positional mapping with a key flag. The key is identified by column position rather
            // than by name.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceName">Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The direction is assigned after the builder call, so it replaces any direction the
            // builder chose.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Positional mapping with an explicit data-flow direction.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceName">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Every member this overload accepts is assigned after the builder call. The explicit
            // arguments always take precedence over the global builder's settings.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Same as the named overload but by position. Each of the four arguments overrides the
            // builder's values.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Gets or sets the expression which represents the source column.
        /// </summary>
        /// <value>
        /// The expression which represents the source column.
        /// </value>
        public Expression<Func<TEntity, object>> SourceExpression
        {
            // The double cast through object compiles whatever type the base field is declared as.
            // A null field reads back as null. A stored expression of another delegate type throws
            // InvalidCastException here rather than at assignment.
            get { return (Expression<Func<TEntity, object>>)(object)sourceExpression; }
            set
            {
                // Assigning an expression also wipes the name and ordinal, so the three ways of
                // naming the source never coexist. Whichever of SourceName, SourceOrdinal or
                // SourceExpression was set last decides the source. A null value still clears the
                // other two, which leaves the source with no identification at all.
                sourceExpression = value;
                // -1 is the "no ordinal" value. A real column position is zero or greater, so 0
                // cannot be used to mean unset.
                sourceOrdinal = -1;
                // This writes the field directly instead of going through the SourceName property.
                // Any logic in that property's setter does not run on this path.
                sourceName = null;
            }
        }

        /// <summary>
        /// Gets or sets the expression which represents the destination column.
        /// </summary>
        /// <value>
        /// The expression which represents the destination column.
        /// </value>
        public Expression<Func<TEntity, object>> DestinationExpression
        {
            // This mirrors the SourceExpression getter. A stored value of another delegate type
            // throws InvalidCastException on read.
            get { return (Expression<Func<TEntity, object>>)(object)destinationExpression; }
            set
            {
                // Same exclusivity rule as the source side. After this runs, the destination is
                // given only by the expression, and any earlier name or ordinal is dropped.
                destinationExpression = value;
                // -1 marks the destination ordinal as unset. Valid positions start at 0.
                destinationOrdinal = -1;
                // Only destination fields are reset here. A source name, ordinal or expression set
                // before this call survives.
                destinationName = null;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="columnExpression">The expression which represents column.</param>
        /// <example>
        /// map.Map(u => u.Id);
        /// </example>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The same expression describes both ends. For example, u => u.Id maps the Id member
            // on the source side to Id on the destination side. Each property setter clears only
            // its own side's name and ordinal.
            this.DestinationExpression = columnExpression;
            // Setting SourceExpression after DestinationExpression is harmless, because the source
            // setter never touches destination fields.
            this.SourceExpression = columnExpression;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="columnExpression">The expression which represents column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        /// <example>
        /// map.Map(u => u.Id, true);
        /// </example>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The key flag is assigned after both expressions. Setting an expression does not
            // reset IsPrimaryKey.
            this.DestinationExpression = columnExpression;
            this.SourceExpression = columnExpression;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="columnExpression">The expression which represents column.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Direction is assigned last. The expression setters leave it untouched.
            this.DestinationExpression = columnExpression;
            this.SourceExpression = columnExpression;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="columnExpression">The expression which represents column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // All four settings come from the arguments, and nothing the global builder set for
            // them survives.
            this.DestinationExpression = columnExpression;
            this.SourceExpression = columnExpression;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceExpression">The expression which represents column source.</param>
        /// <param name="destinationOrdinal">The ordinal of the destination column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The destination ordinal is stored first. The SourceExpression setter that follows
            // resets only the source name and ordinal, so this destination ordinal is kept.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceExpression">The expression which represents column source.</param>
        /// <param name="destinationOrdinal">The ordinal of the destination column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // This relies on the same rule: the source expression clears only source fields, so
            // the destination ordinal set above stays in effect.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceExpression = sourceExpression;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceExpression">The expression which represents column source.</param>
        /// <param name="destinationOrdinal">The ordinal of the destination column.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Expression for the source, position for the destination, plus an explicit direction.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceExpression = sourceExpression;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceExpression">The expression which represents column source.</param>
        /// <param name="destinationOrdinal">The ordinal of the destination column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The destination ordinal survives the SourceExpression assignment, and the key flag
            // and direction are applied afterwards.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceExpression = sourceExpression;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceExpression">The expression which represents column source.</param>
        /// <param name="destinationName">The name of the destination column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The source expression resets the source name to null but leaves DestinationName as
            // assigned here.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceExpression">The expression which represents column source.</param>
        /// <param name="destinationName">The name of the destination column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Expression-to-name mapping with a key flag. The flag is set after the expression and
            // is not cleared by it.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceExpression">The expression which represents column source.</param>
        /// <param name="destinationName">The name of the destination column.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Expression-to-name mapping with an explicit direction that overrides the global
            // builder.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
            this.Direction = direction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GarbeNia.ColumnMapping"/> class.
        /// </summary>
        /// <param name="sourceExpression">The expression which represents column source.</param>
        /// <param name="destinationName">The name of the destination column.</param>
        /// <param name="isPrimaryKey">true if is primary key column; otherwise, false.</param>
        /// <param name="direction">The <see cref="ColumnMappingDirectionType"/> direction which represents
        /// the data flow direction between the source data and the destination table.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Check the instance of the global mapping.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // All arguments are applied after the global builder call. Only source fields are
            // reset by the expression setter, so the destination name stays.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }
    }
}
