/*
 * Describes how one source column pairs with one destination column, by name or by ordinal, with a
 * primary key flag and a direction. Every property reads and writes a field of the single
 * ColumnMapping held in Mapping, so the wrapper keeps no state of its own. Changes made through
 * Advanced and through these properties therefore show up in each other. Each constructor sets
 * only the properties it takes; the rest keep whatever value ColumnMapping gives them.
 */
using GarbeNia;

namespace GarbeNia
{
    #region BasicColumnMapping

    public class BasicColumnMapping
    {
        #region Constructors

        public BasicColumnMapping()
        {
        }

        /// <summary>
        /// One name serves both sides: new BasicColumnMapping("Price") sets SourceName and
        /// DestinationName to "Price", so the column matches itself by name.
        /// </summary>
        public BasicColumnMapping(string columnName)
        {
            DestinationName = columnName;
            SourceName = columnName;
        }

        /// <summary>
        /// Same as the single-name form, and also marks the column as part of the key.
        /// </summary>
        public BasicColumnMapping(string columnName, bool isPrimaryKey)
        {
            DestinationName = columnName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = columnName;
        }

        public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            DestinationName = columnName;
            Direction = direction;
            SourceName = columnName;
        }

        public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationName = columnName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = columnName;
            Direction = direction;
        }

        /// <summary>
        /// Used when the names differ, e.g. source "Qty" paired with destination "Quantity".
        /// </summary>
        public BasicColumnMapping(string sourceName, string destinationName)
        {
            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <summary>
        /// Pairs columns by position only; neither SourceName nor DestinationName is set, so both
        /// keep the ColumnMapping value.
        /// </summary>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Mixed form: the source is found by position and the destination by name, so SourceName
        /// and DestinationOrdinal are left unset.
        /// </summary>
        public BasicColumnMapping(int sourceOrdinal, string destinationName)
        {
            DestinationName = destinationName;
            SourceOrdinal = sourceOrdinal;
        }

        public BasicColumnMapping(string sourceName, int destinationOrdinal)
        {
            DestinationOrdinal = destinationOrdinal;
            SourceName = sourceName;
        }

        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            SourceOrdinal = sourceOrdinal;
        }

        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            DestinationName = destinationName;
            Direction = direction;
            SourceName = sourceName;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Fullest name-based form; setting the properties in a different order gives the same
        /// result, because each setter writes a separate field.
        /// </summary>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
            Direction = direction;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
            SourceOrdinal = sourceOrdinal;
        }
        #endregion

        /// <summary>
        /// A field initializer runs before any constructor body, so this object already exists when
        /// the constructors call the property setters. Assigning a new ColumnMapping here drops
        /// every value set before.
        /// </summary>
        internal ColumnMapping Mapping = new ColumnMapping();

        /// <summary>Gets the underlying column mapping.</summary>
        /// <value>The underlying column mapping.</value>
        public ColumnMapping Advanced
        {
            // Returns the same instance the properties write to, not a copy.
            get { return Mapping; }
        }

        /// <summary>Gets or sets the name of the column destination.</summary>
        /// <value>The name of the column destination.</value>
        public string DestinationName
        {
            get { return Mapping.destinationName; }
            // Stored as given, with no check for null or empty names.
            set { Mapping.destinationName = value; }
        }

        /// <summary>Gets or sets the destination ordinal.</summary>
        /// <value>The destination ordinal.</value>
        public int DestinationOrdinal
        {
            get { return Mapping.destinationOrdinal; }
            // Stored as given, with no range check, so a negative ordinal is kept unchanged.
            set { Mapping.destinationOrdinal = value; }
        }

        /// <summary>Gets or sets the direction.</summary>
        /// <value>The direction.</value>
        public ColumnMappingDirectionType Direction
        {
            get { return Mapping.direction; }
            set { Mapping.direction = value; }
        }

        /// <summary>Gets or sets a value indicating whether this instance is primary key.</summary>
        /// <value>true if this instance is primary key, false if not.</value>
        public bool IsPrimaryKey
        {
            get { return Mapping.isPrimaryKey; }
            // Only records the flag.
            set { Mapping.isPrimaryKey = value; }
        }

        /// <summary>Gets or sets the name of the column source.</summary>
        /// <value>The name of the column source.</value>
        public string SourceName
        {
            get { return Mapping.sourceName; }
            set { Mapping.sourceName = value; }
        }

        /// <summary>Gets or sets the source ordinal.</summary>
        /// <value>The source ordinal.</value>
        public int SourceOrdinal
        {
            get { return Mapping.sourceOrdinal; }
            set { Mapping.sourceOrdinal = value; }
        }
    }


    #endregion
}
