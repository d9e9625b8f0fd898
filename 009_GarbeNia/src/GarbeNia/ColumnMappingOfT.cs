using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>Represents a mapping between a data source column and a destination column.</summary>
    public class ColumnMapping<TEntity> : ColumnMapping
    {
        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        public ColumnMapping()
        {
            // The global builder hook runs before any argument is stored, so it sees a mapping
            // with default values. Anything it sets on this instance can be overwritten by the
            // assignments that follow in each constructor. This class never sets
            // ColumnMappingBuilder itself; when it is null, construction just skips the hook.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using a column name
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="columnName">The source and destination column name.</param>
        public ColumnMapping(string columnName)
        {
            // The hook runs first, so the names assigned below take precedence over any name the
            // hook sets.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The same name is used for both ends, so the entity property or source column and the
            // database column must be spelled the same.
            DestinationName = columnName;
            SourceName = columnName;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using a column name
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="columnName">The source and destination column name.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        public ColumnMapping(string columnName, bool isPrimaryKey)
        {
            // The hook runs first; the name and key flag assigned below override whatever it set
            // for them.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = columnName;

            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using a column name
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="columnName">The source and destination column name.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so the explicit direction below replaces any direction the hook
            // chose.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = columnName;

            SourceName = columnName;
            Direction = direction;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using a column name
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="columnName">The source and destination column name.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first; name, direction and key flag below all override its values.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = columnName;

            SourceName = columnName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using column names
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationName">The destination column name.</param>
        public ColumnMapping(string sourceName, string destinationName)
        {
            // The hook runs first, so these explicit names win over any it assigns.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using column ordinals
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal, a 0-based column ordinal.</param>
        /// <param name="destinationOrdinal">The destination ordinal, a 0-based column ordinal.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            // The hook runs first. Both ordinals are 0-based, so the first column is 0; they are
            // passed on without a range check here.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Destination is set before source in every constructor. Because setting one selector
            // kind may reset the others, keep this order if the setters are changed.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using a column ordinal
        ///     for the source column and a column name for the destination column.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal, a 0-based column ordinal.</param>
        /// <param name="destinationName">The destination name.</param>
        public ColumnMapping(int sourceOrdinal, string destinationName)
        {
            // The hook runs first; a source ordinal and a destination name can be mixed because
            // each end keeps its own selector.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using a column name
        ///     for the source column and a column ordinal for the destination column.
        /// </summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationOrdinal">The destination ordinal, a 0-based column ordinal.</param>
        public ColumnMapping(string sourceName, int destinationOrdinal)
        {
            // The hook runs first; the source is taken by name and the destination by 0-based
            // position.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;
            SourceName = sourceName;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using column names
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationName">The destination column name.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            // The hook runs first, so the explicit key flag overrides any flag it set.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;

            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using column ordinals
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal, a 0-based column ordinal.</param>
        /// <param name="destinationOrdinal">The destination ordinal, a 0-based column ordinal.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            // The hook runs first; the ordinals are 0-based and the key flag set below overrides
            // its value.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;

            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using column names
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationName">The destination column name.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so the explicit direction wins.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;

            SourceName = sourceName;
            Direction = direction;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using column ordinals
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal, a 0-based column ordinal.</param>
        /// <param name="destinationOrdinal">The destination ordinal, a 0-based column ordinal.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // The hook runs first; the ordinals and direction below override its values.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;

            SourceOrdinal = sourceOrdinal;
            Direction = direction;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using column names
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationName">The destination column name.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first; every explicit argument below takes precedence over it.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;

            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using column ordinals
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="sourceOrdinal">The source ordinal, a 0-based column ordinal.</param>
        /// <param name="destinationOrdinal">The destination ordinal, a 0-based column ordinal.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first; every explicit argument below takes precedence over it.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;

            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="columnExpression">An expression selecting the column to update.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression)
        {
            // The hook runs first. One selector serves both ends, so the property it picks gives
            // both the source value and the destination column.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // This assignment uses the typed setter, which also clears any destination name or
            // ordinal the hook may have set.
            DestinationExpression = columnExpression;
            // This assignment likewise clears any source name the hook set and resets the source
            // ordinal to -1.
            SourceExpression = columnExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="columnExpression">An expression selecting the column to update.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey)
        {
            // The hook runs first; the expression setters below clear any name or ordinal it set
            // on either end.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationExpression = columnExpression;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = columnExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="columnExpression">An expression selecting the column to update.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            // The hook runs first; the expression setters clear any name or ordinal it left on
            // either end.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationExpression = columnExpression;
            Direction = direction;
            SourceExpression = columnExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and destination columns.
        /// </summary>
        /// <param name="columnExpression">An expression selecting the column to update.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first; the explicit direction, key flag and expressions override what
            // it set.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationExpression = columnExpression;

            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = columnExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and a column ordinal for the destination column.
        /// </summary>
        /// <param name="sourceExpression">An expression selecting the column to update.</param>
        /// <param name="destinationOrdinal">The destination ordinal, a 0-based column ordinal.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal)
        {
            // The hook runs first. The source is an entity property selector and the destination a
            // 0-based column position.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The destination is set before the source expression. The source setter only resets
            // source fields, so the destination ordinal survives.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and a column ordinal for the destination column.
        /// </summary>
        /// <param name="sourceExpression">An expression selecting the column to update.</param>
        /// <param name="destinationOrdinal">The destination ordinal, a 0-based column ordinal.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            // The hook runs first; the source expression setter clears only source fields, so the
            // ordinal and key flag set before it are kept.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and a column ordinal for the destination column.
        /// </summary>
        /// <param name="sourceExpression">An expression selecting the column to update.</param>
        /// <param name="destinationOrdinal">The destination ordinal, a 0-based column ordinal.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // The hook runs first; the source expression setter clears only source fields, so the
            // destination ordinal set before it is kept.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and a column ordinal for the destination column.
        /// </summary>
        /// <param name="sourceExpression">An expression selecting the column to update.</param>
        /// <param name="destinationOrdinal">The destination ordinal, a 0-based column ordinal.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first; the explicit values below override its settings.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
            Direction = direction;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and a column name for the destination column.
        /// </summary>
        /// <param name="sourceExpression">An expression selecting the column to update.</param>
        /// <param name="destinationName">The destination name.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName)
        {
            // The hook runs first. The source is a property selector and the destination a column
            // name, which lets the property and the column have different names.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The destination name is set before the source expression; the source setter clears
            // only source fields, so this name is kept.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and a column name for the destination column.
        /// </summary>
        /// <param name="sourceExpression">An expression selecting the column to update.</param>
        /// <param name="destinationName">The destination name.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            // The hook runs first; the source expression setter leaves the destination name and
            // key flag untouched.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and a column name for the destination column.
        /// </summary>
        /// <param name="sourceExpression">An expression selecting the column to update.</param>
        /// <param name="destinationName">The destination name.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            // The hook runs first; the source expression setter leaves the destination name and
            // direction untouched.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            Direction = direction;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        ///     Initializes a new instance of the ColumnMapping class, using an expression
        ///     for the source column and a column name for the destination column.
        /// </summary>
        /// <param name="sourceExpression">An expression selecting the column to update.</param>
        /// <param name="destinationName">The destination name.</param>
        /// <param name="isPrimaryKey">The bool determine if the column is the primary key.</param>
        /// <param name="direction">The mapping direction.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey,
                             ColumnMappingDirectionType direction)
        {
            // The hook runs first; the explicit values below override its settings.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
            SourceExpression = sourceExpression;
        }

        /// <summary>The destination expression selecting the column to update.</summary>
        public new Expression<Func<TEntity, object>> DestinationExpression
        {
            // The base field is stored untyped, so this cast fails with an InvalidCastException if
            // the base class was given an expression of another shape; a null field reads back as
            // null.
            get { return (Expression<Func<TEntity, object>>)destinationExpression; }
            set
            {
                // Setting an expression makes it the only destination selector: the name is
                // cleared and the ordinal reset to -1, the value this setter uses for "no
                // ordinal". Assigning DestinationName or DestinationOrdinal afterwards may in turn
                // replace the expression, so the last setter called wins.
                destinationExpression = value;
                // Writes the backing field directly, not the DestinationName property, so any
                // logic in the base setters does not run here.
                destinationName = null;
                // -1 is never a real position, because ordinals are 0-based.
                destinationOrdinal = -1;
            }
        }

        /// <summary>The source expression selecting the column to update.</summary>
        public new Expression<Func<TEntity, object>> SourceExpression
        {
            // Same cast as the destination getter; it relies on the base field holding an
            // Expression<Func<TEntity, object>> or null.
            get { return (Expression<Func<TEntity, object>>)sourceExpression; }
            set
            {
                // The expression becomes the only source selector: the name is cleared and the
                // ordinal set to -1, so only one way of locating the source column stays in
                // effect.
                sourceExpression = value;
                sourceName = null;
                sourceOrdinal = -1;
            }
        }
    }
}
