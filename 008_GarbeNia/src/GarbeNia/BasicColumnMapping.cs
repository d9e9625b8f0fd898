/*
 * Wraps one ColumnMapping object and exposes its name, ordinal, direction and primary-key values
 * as plain properties. Every getter reads and every setter writes the matching value on that
 * wrapped object, so the class keeps no state of its own. The constructors differ only in which of
 * these values they set, leaving the rest as the new ColumnMapping holds them. Advanced hands out
 * the wrapped object itself for settings that these properties don't expose.
 */
using GarbeNia;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// Represents a basic mapping of a source column to a destination column.
    /// </summary>
    public class BasicColumnMapping
    {

        /// <summary>
        /// Holds all of this mapping's state; it is created with the object, and the shown members
        /// never reassign it, so the properties and Advanced always reach the same instance.
        /// </summary>
        internal ColumnMapping Mapping = new ColumnMapping();



        #region Constructor

        /// <summary>
        /// Sets nothing, so every value stays as the fresh ColumnMapping holds it.
        /// </summary>
        public BasicColumnMapping()
        {
        }

        /// <summary>
        /// One name serves both ends, so "Id" maps source Id to destination Id.
        /// </summary>
        public BasicColumnMapping(string columnName)
        {
            DestinationName = columnName;
            SourceName = columnName;
        }

        /// <summary>
        /// Same one-name mapping as above, and also marks the column as a primary key when
        /// isPrimaryKey is true.
        /// </summary>
        public BasicColumnMapping(string columnName, bool isPrimaryKey)
        {
            DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Same one-name mapping, with an explicit direction instead of the ColumnMapping default.
        /// </summary>
        public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            DestinationName = columnName;
            SourceName = columnName;
            Direction = direction;
        }

        public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Use when the source and destination names differ, such as source "Name" to destination
        /// "FullName".
        /// </summary>
        public BasicColumnMapping(string sourceName, string destinationName)
        {
            SourceName = sourceName;
            DestinationName = destinationName;
        }

        /// <summary>
        /// Maps by position only; (0, 2) sets SourceOrdinal 0 and DestinationOrdinal 2 and leaves
        /// both names unset.
        /// </summary>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            SourceOrdinal = sourceOrdinal;
            DestinationOrdinal = destinationOrdinal;
        }

        /// <summary>
        /// Mixes a position on the source side with a name on the destination side.
        /// </summary>
        public BasicColumnMapping(int sourceOrdinal, string destinationName)
        {
            SourceOrdinal = sourceOrdinal;
            DestinationName = destinationName;
        }

        /// <summary>
        /// The reverse mix: a source name with a destination position.
        /// </summary>
        public BasicColumnMapping(string sourceName, int destinationOrdinal)
        {
            SourceName = sourceName;
            DestinationOrdinal = destinationOrdinal;
        }

        /// <summary>
        /// The later overloads repeat these name or ordinal pairs and add the primary-key flag, the
        /// direction, or both.
        /// </summary>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            SourceName = sourceName;
            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            SourceOrdinal = sourceOrdinal;
            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
        }

        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            SourceName = sourceName;
            DestinationName = destinationName;
            Direction = direction;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            SourceOrdinal = sourceOrdinal;
            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
        }

        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            SourceName = sourceName;
            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            SourceOrdinal = sourceOrdinal;
            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        #endregion

        #region Property

        /// <summary>Gets the advanced.</summary>
        /// <value>The advanced.</value>
        public ColumnMapping Advanced
        {
            // Returns the wrapped object itself, not a copy, so changes made through it show in
            // these properties, and the reverse.
            get { return Mapping; }
        }

        /// <summary>Gets or sets the name of the destination.</summary>
        /// <value>The name of the destination.</value>
        public string DestinationName
        {
            // Reads through to the wrapped object; the setter below writes through the same way,
            // and so do the other properties.
            get { return Mapping.DestinationNameValue; }
            set { Mapping.DestinationNameValue = value; }
        }

        /// <summary>Gets or sets the destination ordinal.</summary>
        /// <value>The destination ordinal.</value>
        public int DestinationOrdinal
        {
            get { return Mapping.DestinationOrdinalValue; }
            set { Mapping.DestinationOrdinalValue = value; }
        }

        /// <summary>Gets or sets the direction.</summary>
        /// <value>The direction.</value>
        public ColumnMappingDirectionType Direction
        {
            get { return Mapping.DirectionValue; }
            set { Mapping.DirectionValue = value; }
        }

        /// <summary>Gets or sets a value indicating whether the is primary key.</summary>
        /// <value>true if is primary key, false if not.</value>
        public bool IsPrimaryKey
        {
            get { return Mapping.IsPrimaryKeyValue; }
            set { Mapping.IsPrimaryKeyValue = value; }
        }

        /// <summary>Gets or sets the name of the source.</summary>
        /// <value>The name of the source.</value>
        public string SourceName
        {
            get { return Mapping.SourceNameValue; }
            set { Mapping.SourceNameValue = value; }
        }

        /// <summary>Gets or sets the source ordinal.</summary>
        /// <value>The source ordinal.</value>
        public int SourceOrdinal
        {
            get { return Mapping.SourceOrdinalValue; }
            set { Mapping.SourceOrdinalValue = value; }
        }

        #endregion
    }
}
