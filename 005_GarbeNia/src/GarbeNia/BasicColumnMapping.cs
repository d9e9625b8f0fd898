using System.Linq;

namespace GarbeNia
{
    /// <summary>Maps a result-set column name to a destination table. </summary>
    public class BasicColumnMapping
    {
        /// <summary>
        /// Each instance owns its own ColumnMapping. Every public property reads and writes its
        /// fields directly, so Advanced and these properties always show the same state.
        /// </summary>
        internal ColumnMapping Mapping = new ColumnMapping();

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        public BasicColumnMapping()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="columnName">The source and destination column name.</param>
        public BasicColumnMapping(string columnName)
        {
            // A single name fills both ends, for a column that has the same name in the source and
            // the destination.
            DestinationName = columnName;
            SourceName = columnName;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="columnName">The column name.</param>
        /// <param name="isPrimaryKey">Determine whether or not the column is used a a primary key.</param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey)
        {
            // This uses the same name on both sides, as with the single-name constructor, and also
            // records whether the column is a key.
            DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="columnName">The column name.</param>
        /// <param name="direction">Determine where the mapping is use.</param>
        public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            // This uses the same name on both sides and sets Direction. IsPrimaryKey keeps
            // whatever default ColumnMapping gives it.
            DestinationName = columnName;
            SourceName = columnName;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="columnName">The column name.</param>
        /// <param name="isPrimaryKey">Determine whether or not the column is used a a primary key.</param>
        /// <param name="direction">Determine where the mapping is use.</param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // This uses the same name on both sides and sets every option available to the
            // name-only form.
            DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceName">The source column.</param>
        /// <param name="destinationName">The destination column.</param>
        public BasicColumnMapping(string sourceName, string destinationName)
        {
            // The two names can differ, so source and destination columns are matched by name
            // rather than by position.
            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceOrdinal">The source colum ordinal.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            // These are zero-based positions. Names are left at whatever default ColumnMapping
            // gives them.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceOrdinal">The source colum ordinal.</param>
        /// <param name="destinationName">The destination column.</param>
        public BasicColumnMapping(int sourceOrdinal, string destinationName)
        {
            // This mixes addressing styles: the source is found by position and the destination by
            // name.
            DestinationName = destinationName;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceName">The source column.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        public BasicColumnMapping(string sourceName, int destinationOrdinal)
        {
            // This mixes addressing styles: the source is found by name and the destination by
            // position.
            DestinationOrdinal = destinationOrdinal;
            SourceName = sourceName;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceName">The source column.</param>
        /// <param name="destinationName">The destination column.</param>
        ///  <param name="isPrimaryKey">Determine whether or not the column is used a a primary key.</param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            // This is the name-based mapping with a key flag. Key columns are the ones used to
            // find existing rows.
            DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceOrdinal">The source colum ordinal.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        ///  <param name="isPrimaryKey">Determine whether or not the column is used a a primary key.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            // This is the position-based mapping with a key flag. Both ordinals are zero-based.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceName">The source column.</param>
        /// <param name="destinationName">The destination column.</param>
        /// <param name="direction">Determine where the mapping is use.</param>
        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            // This is the name-based mapping with a direction. IsPrimaryKey is left at its
            // default.
            DestinationName = destinationName;
            SourceName = sourceName;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceOrdinal">The source colum ordinal.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        /// <param name="direction">Determine where the mapping is use.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // This is the position-based mapping with a direction. IsPrimaryKey is left at its
            // default.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceName">The source column.</param>
        /// <param name="destinationName">The destination column.</param>
        ///  <param name="isPrimaryKey">Determine whether or not the column is used a a primary key.</param>
        /// <param name="direction">Determine where the mapping is use.</param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // This sets every option with names on both sides.
            DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>Initializes a new instance of the <see cref="BasicColumnMapping" /> class. </summary>
        /// <param name="sourceOrdinal">The source colum ordinal.</param>
        /// <param name="destinationOrdinal">The destination column ordinal.</param>
        ///  <param name="isPrimaryKey">Determine whether or not the column is used a a primary key.</param>
        /// <param name="direction">Determine where the mapping is use.</param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // This sets every option with positions on both sides. Both ordinals are zero-based.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>Contain all property to use with this instance. </summary>
        public ColumnMapping Advanced { get { return Mapping; } }

        /// <summary>Gets or sets the name of the column to which to map. </summary>
        public string DestinationName
        {
            // This writes straight into Mapping. Setting a name does not clear an ordinal that was
            // set earlier, and both stay stored.
            get { return Mapping.destinationName; }
            set { Mapping.destinationName = value; }
        }
        /// <summary>Gets or sets the zero-based column ordinal. </summary>
        public int DestinationOrdinal
        {
            // The ordinal is zero-based and is stored next to any name, not in place of it.
            get { return Mapping.destinationOrdinal; }
            set { Mapping.destinationOrdinal = value; }
        }

        /// <summary>Determine where the mapping is use. </summary>
        public ColumnMappingDirectionType Direction
        {
            // This is stored on Mapping and shared with Advanced.
            get { return Mapping.direction; }
            set { Mapping.direction = value; }
        }

        /// <summary>
        /// Determine whether or not the column is used a a primary key.
        /// </summary>
        public bool IsPrimaryKey
        {
            // This is stored on Mapping and shared with Advanced.
            get { return Mapping.isPrimaryKey; }
            set { Mapping.isPrimaryKey = value; }
        }

        /// <summary>Gets or sets the name of the column from which to map. </summary>
        public string SourceName
        {
            // Setting a source name does not reset SourceOrdinal. Both values stay on Mapping.
            get { return Mapping.sourceName; }
            set { Mapping.sourceName = value; }
        }

        /// <summary>Gets or sets the zero-based column ordinal. </summary>
        public int SourceOrdinal
        {
            // The ordinal is zero-based and is stored next to SourceName, not in place of it.
            get { return Mapping.sourceOrdinal; }
            set { Mapping.sourceOrdinal = value; }
        }
    }
}
