/*
 * Describes how one source column lines up with one destination column by wrapping a ColumnMapping
 * and forwarding every property to it. The constructors differ only in which properties they set:
 * names, ordinals, a name paired with an ordinal, plus an optional primary-key flag and direction.
 * Whatever a constructor leaves unset keeps the wrapped ColumnMapping's default.
 */
namespace GarbeNia
{
    /// <summary>
    ///     Define column mappings between the data source and the destination database table.
    /// </summary>
    public class BasicColumnMapping
    {
        /// <summary>
        /// Created with the wrapper and never replaced; all properties read and write it, and
        /// Advanced hands out this same instance.
        /// </summary>
        internal ColumnMapping mapping = new ColumnMapping();

        public BasicColumnMapping()
        {
        }

        /// <param name="columnName">
        ///     The name of the column the target.<para> The column name is case-sensitive. </para>
        /// </param>
        public BasicColumnMapping(string columnName)
        {
            // One name fills both sides; for example new BasicColumnMapping("Id", true) gives
            // SourceName "Id", DestinationName "Id", IsPrimaryKey true, and leaves Direction at
            // its default.
            DestinationName = columnName;
            SourceName = columnName;
        }

        public BasicColumnMapping(string columnName, bool isPrimaryKey)
        {
            DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <param name="columnName">
        ///     The name of the column the target.<para> The column name is case-sensitive. </para>
        /// </param>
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
        /// The parameter order is source first and destination second, while the body assigns
        /// destination first; the order of the assignments has no effect.
        /// </summary>
        public BasicColumnMapping(string sourceName, string destinationName)
        {
            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <summary>
        /// Only ordinals are set here, so both names stay at the wrapped mapping's defaults.
        /// </summary>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Mixes the two styles: the source is found by position and the destination by name, and
        /// the unused ordinal and name keep their defaults.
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
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
        }

        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            DestinationName = destinationName;
            SourceName = sourceName;
            Direction = direction;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            Direction = direction;
        }

        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Changes made through this object show up in this wrapper's properties, since both use
        /// the same instance.
        /// </summary>
        public ColumnMapping Advanced
        {
            get { return mapping; }
        }

        /// <summary>
        /// Each property below stores nothing here and goes straight through to the wrapped
        /// mapping.
        /// </summary>
        public string DestinationName
        {
            get { return mapping.DestinationName; }
            set { mapping.DestinationName = value; }
        }

        public int DestinationOrdinal
        {
            get { return mapping.DestinationOrdinal; }
            set { mapping.DestinationOrdinal = value; }
        }

        public ColumnMappingDirectionType Direction
        {
            get { return mapping.Direction; }
            set { mapping.Direction = value; }
        }

        public bool IsPrimaryKey
        {
            get { return mapping.IsPrimaryKey; }
            set { mapping.IsPrimaryKey = value; }
        }

        public string SourceName
        {
            get { return mapping.SourceName; }
            set { mapping.SourceName = value; }
        }

        /// <summary>
        /// Forwarded as is; any check of the ordinal's range is left to the wrapped mapping.
        /// </summary>
        public int SourceOrdinal
        {
            get { return mapping.SourceOrdinal; }
            set { mapping.SourceOrdinal = value; }
        }
    }
}
