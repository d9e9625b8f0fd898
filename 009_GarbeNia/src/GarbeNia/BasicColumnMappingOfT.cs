using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    ///  A column mapping defines the source and destination column names.
    /// </summary>
    public class BasicColumnMapping<TEntity> : ColumnMappingBase
    {
        /// <summary>
        /// Every public property of this class reads and writes through this inner mapping, so the
        /// basic and advanced views always show the same state. Replacing the instance after
        /// construction would drop every value the constructors had set.
        /// </summary>
        internal ColumnMapping<TEntity> Mapping2 = new ColumnMapping<TEntity>();

        /// <summary>
        /// Get the advanced column mapping properties.
        /// </summary>
        public ColumnMapping<TEntity> Advanced
        {
            // Returns the same instance the basic properties write to, so a change made through
            // Advanced is visible through this class as well, and the reverse.
            get { return Mapping2; }
        }

        /// <summary>
        /// Create the default instance (it's needed in order to have the option specification working).
        /// </summary>
        public BasicColumnMapping()
        {
        }

        /// <summary>
        /// Create an instance defining the source and destination column name.
        /// </summary>
        /// <param name="columnName">Specify the source and destination column name for the current mapping.</param>
        public BasicColumnMapping(string columnName)
        {
            // With a single name the source and destination stay identical; changing one later
            // through its property does not change the other.
            this.DestinationName = columnName;
            this.SourceName = columnName;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify if the column is a primary key.
        /// </summary>
        /// <param name="columnName">Specify the source and destination column name for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey)
        {
            // Source and destination receive the same name, so the key column must carry that name
            // on both sides.
            this.DestinationName = columnName;
            this.SourceName = columnName;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify the direction.
        /// </summary>
        /// <param name="columnName">Specify the source and destination column name for the current mapping.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            // Source and destination share one name; only the direction differs from the
            // single-name constructor.
            this.DestinationName = columnName;
            this.SourceName = columnName;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify if the column is a primary key.
        /// </summary>
        /// <param name="columnName">Specify the source and destination column name for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Sets the name on both sides, then the key flag and the direction, with no rule
            // between them.
            this.DestinationName = columnName;
            this.SourceName = columnName;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source column name and the destination column name.
        /// </summary>
        /// <param name="sourceName">Specify the source column name for the current mapping.</param>
        /// <param name="destinationName">Specify the destination column name for the current mapping.</param>
        public BasicColumnMapping(string sourceName, string destinationName)
        {
            // Only the names are set here; the key flag and the direction keep whatever defaults
            // the inner mapping gives them.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
        }

        /// <summary>
        /// Create an instance defining the source column ordinal and the destination column ordinal.
        /// </summary>
        /// <param name="sourceOrdinal">Specify the source column ordinal for the current mapping.</param>
        /// <param name="destinationOrdinal">Specify the destination column ordinal for the current mapping.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            // Only ordinals are set; the name fields keep their defaults, so this mapping matches
            // columns by position alone.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Create an instance defining the source column ordinal and the destination column name.
        /// </summary>
        /// <param name="sourceOrdinal">Specify the source column ordinal for the current mapping.</param>
        /// <param name="destinationName">Specify the destination column name for the current mapping.</param>
        public BasicColumnMapping(int sourceOrdinal, string destinationName)
        {
            // Mixed form: the source column is matched by position and the destination column by
            // name.
            this.DestinationName = destinationName;
            this.SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Create an instance defining the source column name and the destination column ordinal.
        /// </summary>
        /// <param name="sourceName">Specify the source column name for the current mapping.</param>
        /// <param name="destinationOrdinal">Specify the destination column ordinal for the current mapping.</param>
        public BasicColumnMapping(string sourceName, int destinationOrdinal)
        {
            // Mixed form: the source column is matched by name and the destination column by
            // position.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceName = sourceName;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and if the column is a primary key.
        /// </summary>
        /// <param name="sourceName">Specify the source column name for the current mapping.</param>
        /// <param name="destinationName">Specify the destination column name for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            // Separate source and destination names with the key flag; the direction keeps its
            // default.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Create an instance defining the source and destination column ordinal and if the column is a primary key.
        /// </summary>
        /// <param name="sourceOrdinal">Specify the source column ordinal for the current mapping.</param>
        /// <param name="destinationOrdinal">Specify the destination column ordinal for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            // Both sides are matched by position, with the key flag set; the direction keeps its
            // default.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify the direction.
        /// </summary>
        /// <param name="sourceName">Specify the source column name for the current mapping.</param>
        /// <param name="destinationName">Specify the destination column name for the current mapping.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            // Separate names with an explicit direction; the key flag keeps its default.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
            this.Direction = direction;
        }


        /// <summary>
        /// Create an instance defining the source and destination column ordinal and specify the direction.
        /// </summary>
        /// <param name="sourceOrdinal">Specify the source column ordinal for the current mapping.</param>
        /// <param name="destinationOrdinal">Specify the destination column ordinal for to current mapping.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // Both sides are matched by position with an explicit direction; the key flag keeps
            // its default.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify if the column is a primary key.
        /// </summary>
        /// <param name="sourceName">Specify the source column name for the current mapping.</param>
        /// <param name="destinationName">Specify the destination column name for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Separate names with both the key flag and the direction set.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source and destination column ordinal and specify if the column is a primary key.
        /// </summary>
        /// <param name="sourceOrdinal">Specify the source column ordinal for the current mapping.</param>
        /// <param name="destinationOrdinal">Specify the destination column ordinal for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Both sides are matched by position, with both the key flag and the direction set.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name using expressions.
        /// </summary>
        /// <param name="columnExpression">Specify the expression to get the source and destination column name for the current mapping.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression)
        {
            // One expression object is stored as both source and destination, so both sides
            // resolve from the same member of TEntity.
            this.DestinationExpression = columnExpression;
            this.SourceExpression = columnExpression;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify if the column is a primary key using expressions.
        /// </summary>
        /// <param name="columnExpression">Specify the expression to get the source and destination column name for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey)
        {
            // The same expression serves both sides, and the key flag is set.
            this.DestinationExpression = columnExpression;
            this.SourceExpression = columnExpression;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify the direction using expressions.
        /// </summary>
        /// <param name="columnExpression">Specify the expression to get the source and destination column name for the current mapping.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            // The same expression serves both sides, and the direction is set.
            this.DestinationExpression = columnExpression;
            this.SourceExpression = columnExpression;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify if the column is a primary key and direction using expressions.
        /// </summary>
        /// <param name="columnExpression">Specify the expression to get the source and destination column name for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The same expression serves both sides, with both the key flag and the direction set.
            this.DestinationExpression = columnExpression;
            this.SourceExpression = columnExpression;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source column name and the destination column ordinal.
        /// </summary>
        /// <param name="sourceExpression">Specify the expression to get the source column name for the current mapping.</param>
        /// <param name="destinationOrdinal">Specify the destination column ordinal for the current mapping.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal)
        {
            // The source comes from the expression and the destination from a position; the
            // destination expression is left unset.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Create an instance defining the source column name and the destination column ordinal and specify if the column is a primary key.
        /// </summary>
        /// <param name="sourceExpression">Specify the expression to get the source column name for the current mapping.</param>
        /// <param name="destinationOrdinal">Specify the destination column ordinal for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            // Source expression and destination ordinal, with the key flag set.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceExpression = sourceExpression;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Create an instance defining the source column name and the destination column ordinal and specify the direction using expressions.
        /// </summary>
        /// <param name="sourceExpression">Specify the expression to get the source column name for the current mapping.</param>
        /// <param name="destinationOrdinal">Specify the destination column ordinal for the current mapping.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // Source expression and destination ordinal, with the direction set.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceExpression = sourceExpression;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source column name and the destination column ordinal and specify if the column is a primary key and direction using expressions.
        /// </summary>
        /// <param name="sourceExpression">Specify the expression to get the source column name for the current mapping.</param>
        /// <param name="destinationOrdinal">Specify the destination column ordinal for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Source expression and destination ordinal, with both the key flag and the direction
            // set.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceExpression = sourceExpression;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name using expressions.
        /// </summary>
        /// <param name="sourceExpression">Specify the expression to get the source column name for the current mapping.</param>
        /// <param name="destinationName">Specify the destination column name for the current mapping.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName)
        {
            // The source comes from the expression and the destination from an explicit name; the
            // destination expression is left unset.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify if the column is a primary key using expressions.
        /// </summary>
        /// <param name="sourceExpression">Specify the expression to get the source column name for the current mapping.</param>
        /// <param name="destinationName">Specify the destination column name for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            // Source expression and destination name, with the key flag set.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
            this.IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify the direction using expressions.
        /// </summary>
        /// <param name="sourceExpression">Specify the expression to get the source column name for the current mapping.</param>
        /// <param name="destinationName">Specify the destination column name for the current mapping.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            // Source expression and destination name, with the direction set.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
            this.Direction = direction;
        }

        /// <summary>
        /// Create an instance defining the source and destination column name and specify if the column is a primary key and direction using expressions.
        /// </summary>
        /// <param name="sourceExpression">Specify the expression to get the source column name for the current mapping.</param>
        /// <param name="destinationName">Specify the destination column name for the current mapping.</param>
        /// <param name="isPrimaryKey">Specify if the current mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.</param>
        /// <param name="direction">Specify the direction. For example, a Timestamp column need to be out.</param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Source expression and destination name, with both the key flag and the direction
            // set.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
            this.IsPrimaryKey = isPrimaryKey;
            this.Direction = direction;
        }

        /// <summary>
        /// Get or set the destination column name expression.
        /// </summary>
        public Expression<Func<TEntity, object>> DestinationExpression
        {
            // Delegates to the inner mapping; this class keeps no copy of its own.
            get { return Mapping2.DestinationExpression; }
            set { Mapping2.DestinationExpression = value; }
        }

        /// <summary>
        /// Get or set the destination column name for the current mapping.
        /// </summary>
        public string DestinationName
        {
            // Reads and writes the inner mapping's field directly, so nothing is checked when the
            // name is set.
            get { return Mapping2.destinationName; }
            set { Mapping2.destinationName = value; }
        }

        /// <summary>
        /// Get or set the destination column ordinal for the current mapping.
        /// </summary>
        public int DestinationOrdinal
        {
            // Stored on the inner mapping; no range check happens here.
            get { return Mapping2.destinationOrdinal; }
            set { Mapping2.destinationOrdinal = value; }
        }

        /// <summary>
        /// Get or set the direction. For example, a Timestamp column need to be out.
        /// </summary>
        public ColumnMappingDirectionType Direction
        {
            // Pass-through to the inner mapping's field.
            get { return Mapping2.direction; }
            set { Mapping2.direction = value; }
        }

        /// <summary>
        /// Get or set a value if the mapping is a primary key. For update or insert or update operation, the mapping used for the primary key needs to be defined and set to true or else the operation will fail.
        /// </summary>
        public bool IsPrimaryKey
        {
            // Pass-through to the inner mapping's field.
            get { return Mapping2.isPrimaryKey; }
            set { Mapping2.isPrimaryKey = value; }
        }

        /// <summary>
        /// Get or set the source column name expression.
        /// </summary>
        public Expression<Func<TEntity, object>> SourceExpression
        {
            // Pass-through to the inner mapping's expression.
            get { return Mapping2.SourceExpression; }
            set { Mapping2.SourceExpression = value; }
        }

        /// <summary>
        /// Get or set the source column name for the current mapping.
        /// </summary>
        public string SourceName
        {
            // Pass-through to the inner mapping's field; setting it does not clear an ordinal or
            // expression set earlier.
            get { return Mapping2.sourceName; }
            set { Mapping2.sourceName = value; }
        }

        /// <summary>
        /// Get or set the source column ordinal for the current mapping. This is used to map to a DataTable which does not have any specific columns name.
        /// </summary>
        public int SourceOrdinal
        {
            // Pass-through to the inner mapping's field; setting it does not clear a name set
            // earlier.
            get { return Mapping2.sourceOrdinal; }
            set { Mapping2.sourceOrdinal = value; }
        }

        /// <summary>
        /// Returns the same inner mapping as Advanced, typed as object for callers that do not use
        /// the generic type.
        /// </summary>
        public object InternalAdvanced
        {
            get { return Mapping2; }
        }
    }
}
