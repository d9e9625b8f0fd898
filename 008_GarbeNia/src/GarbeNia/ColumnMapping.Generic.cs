using System;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>Represents a column mapping for a bulk insert operator.</summary>
    /// <typeparam name="TEntity">The type of entity for which to represent column mapping.</typeparam>
    public class ColumnMapping<TEntity> : ColumnMapping
    {
        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        public ColumnMapping()
        {
            // Every constructor runs the global builder hook first, before its own assignments, so
            // values passed to the constructor always overwrite whatever the hook set on the same
            // properties; properties the constructor does not touch keep the hook's values.
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="columnName">The source and destination column name.</param>
        public ColumnMapping(string columnName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Destination is set before source here while other overloads do the reverse; the two
            // sides are independent, so the order has no effect.
            DestinationName = columnName;
            SourceName = columnName;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="columnName">The source and destination column name.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        public ColumnMapping(string columnName, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // One name maps the source field to the destination column of the same name.
            SourceName = columnName;
            DestinationName = columnName;
            // A primary key column is used to match rows for UPDATE and MERGE; it is unrelated to
            // the table's declared key.
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="columnName">The source and destination column name.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            SourceName = columnName;
            DestinationName = columnName;
            // Direction says whether the column is written to the database, read back, or both.
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="columnName">The source and destination column name.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            SourceName = columnName;
            DestinationName = columnName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationName">The destination column name.</param>
        public ColumnMapping(string sourceName, string destinationName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Source and destination names may differ, for example source "Name" into destination
            // "FullName".
            SourceName = sourceName;
            DestinationName = destinationName;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceOrdinal">The source column ordinal.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Ordinals select columns by position rather than by name; the value -1 is reserved
            // for "unset" by the expression setters.
            SourceOrdinal = sourceOrdinal;
            DestinationOrdinal = destinationOrdinal;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceOrdinal">The source column ordinal.</param>
        /// <param name="destinationName">The destination column name.</param>
        public ColumnMapping(int sourceOrdinal, string destinationName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Mixed form: the source is chosen by position and the destination by name.
            SourceOrdinal = sourceOrdinal;
            DestinationName = destinationName;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        public ColumnMapping(string sourceName, int destinationOrdinal)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Mixed form: the source is chosen by name and the destination by position.
            SourceName = sourceName;
            DestinationOrdinal = destinationOrdinal;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationName">The destination column name.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            SourceName = sourceName;
            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceOrdinal">The source column ordinal.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            SourceOrdinal = sourceOrdinal;
            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationName">The destination column name.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            SourceName = sourceName;
            DestinationName = destinationName;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceOrdinal">The source column ordinal.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            SourceOrdinal = sourceOrdinal;
            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceName">The source column name.</param>
        /// <param name="destinationName">The destination column name.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            SourceName = sourceName;
            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceOrdinal">The source column ordinal.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            SourceOrdinal = sourceOrdinal;
            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="columnExpression">The source and destination column expression.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The same expression describes both sides; assigning it through the expression
            // setters also clears both ordinals and names.
            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="columnExpression">The source and destination column expression.</param>
        /// <param name="isPrimaryKey">If true, the column will be added to the match clause of the merge command.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Assigning the expression clears any name or ordinal the builder hook may have set,
            // on both sides.
            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="columnExpression">The source and destination column expression.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="columnExpression">The source and destination column expression.</param>
        /// <param name="isPrimaryKey">If true, the column will be added to the match clause of the merge command.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceExpression">The source column expression.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The ordinal is set before the source expression; the source expression setter only
            // clears source fields, so the destination ordinal survives.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceExpression">The source column expression.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The destination ordinal is unaffected by the source expression setter that follows,
            // which only resets the source name and ordinal.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceExpression">The source column expression.</param>
        /// <param name="destinationName">The destination column name.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The destination name is kept; only the source side is cleared when the expression is
            // assigned next.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceExpression">The source column expression.</param>
        /// <param name="destinationName">The destination column name.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Same ordering as the other expression overloads: the destination is set first, then
            // the source expression replaces any source name or ordinal.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceExpression">The source column expression.</param>
        /// <param name="destinationName">The destination column name.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The destination name is kept, and Direction is applied after the source expression
            // is set.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceExpression">The source column expression.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The destination ordinal is kept; the source expression replaces any hook-set source
            // identifier.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceExpression">The source column expression.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Every field is written after the hook runs, so the arguments always take precedence
            // over hook defaults.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the ColumnMapping class.</summary>
        /// <param name="sourceExpression">The source column expression.</param>
        /// <param name="destinationName">The destination column name.</param>
        /// <param name="isPrimaryKey">Value indicating if the column used to match for UPDATE and MERGE mode.</param>
        /// <param name="direction">The direction of the column (input/output)</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Every field is written after the hook runs, so the arguments always take precedence
            // over hook defaults.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>The source column expression.</summary>
        public new Expression<Func<TEntity, object>> SourceExpression
        {
            // The base stores the expression untyped, so the getter casts back through object;
            // this throws InvalidCastException if the base value was set to an expression of a
            // different delegate type, and returns null when no expression was set.
            get { return (Expression<Func<TEntity, object>>)(object)SourceExpressionValue; }
            set
            {
                SourceExpressionValue = value;
                // Setting a source expression clears the ordinal and name, so only one way of
                // identifying the source is ever active; -1 marks the ordinal as unset.
                SourceOrdinalValue = -1;
                // Cleared for the same reason as the ordinal: a later assignment of a name or
                // ordinal through the base class is what decides which identifier wins, so the
                // last setter called takes effect.
                SourceNameValue = null;
            }
        }

        /// <summary>The destination column expression.</summary>
        public new Expression<Func<TEntity, object>> DestinationExpression
        {
            // Same cast-through-object pattern as the source getter; null when no destination
            // expression was set.
            get { return (Expression<Func<TEntity, object>>)(object)DestinationExpressionValue; }
            set
            {
                DestinationExpressionValue = value;
                // Setting a destination expression clears the ordinal and name, so the expression
                // is the only destination identifier until another setter replaces it.
                DestinationOrdinalValue = -1;
                DestinationNameValue = null;
            }
        }
    }
}
