/*
 * Describes one column mapping, with source and destination given by name or by ordinal, plus a
 * primary-key flag and a direction. Every property reads and writes an inner ColumnMapping object,
 * which Advanced also exposes. The constructors differ only in which of these values they set. The
 * single-name ones use the same name for source and destination.
 */
using System;

namespace GarbeNia
{
    public class BasicColumnMapping
    {
        /// <summary>
        /// Created as the instance is built, before any constructor body runs, so the property
        /// setters used by the constructors always have a target.
        /// </summary>
        internal ColumnMapping Mapping = new ColumnMapping();

        public BasicColumnMapping()
        {
        }

        /// <summary>
        /// Uses the name on both sides. For example, new BasicColumnMapping("Id", true) sets
        /// SourceName and DestinationName to "Id" and IsPrimaryKey to true.
        /// </summary>
        public BasicColumnMapping(string columnName)
        {
            DestinationName = columnName;
            SourceName = columnName;
        }

        public BasicColumnMapping(string columnName, Boolean isPrimaryKey)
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

        public BasicColumnMapping(string columnName, Boolean isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationName = columnName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceName = columnName;
        }

        /// <summary>
        /// Maps columns by name only. The ordinal properties are not touched here.
        /// </summary>
        public BasicColumnMapping(string sourceName, string destinationName)
        {
            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <summary>
        /// Maps columns by position only, and the name properties are not set. For example, (0, 2)
        /// reads source column 0 and writes destination column 2.
        /// </summary>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }
        
        /// <summary>
        /// Mixed form: source by position, destination by name.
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

        public BasicColumnMapping(string sourceName, string destinationName, Boolean isPrimaryKey)
        {
            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, Boolean isPrimaryKey)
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

        public BasicColumnMapping(string sourceName, string destinationName, Boolean isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationName = destinationName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
        }

        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, Boolean isPrimaryKey, ColumnMappingDirectionType direction)
        {
            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Gives access to the same inner object the properties below read and write, so a change
        /// made through either one is seen by both.
        /// </summary>
        public ColumnMapping Advanced
        {
            get { return Mapping; }
        }

        /// <summary>
        /// None of these properties holds a value of its own. Each one forwards straight to
        /// Mapping.
        /// </summary>
        public string DestinationName
        {
            get { return Mapping.DestinationName; }
            set { Mapping.DestinationName = value; }
        }

        public int DestinationOrdinal
        {
            get { return Mapping.DestinationOrdinal; }
            set { Mapping.DestinationOrdinal = value; }
        }

        public ColumnMappingDirectionType Direction
        {
            get { return Mapping.Direction; }
            set { Mapping.Direction = value; }
        }

        public bool IsPrimaryKey
        {
            get { return Mapping.IsPrimaryKey; }
            set { Mapping.IsPrimaryKey = value; }
        }

        public string SourceName
        {
            get { return Mapping.SourceName; }
            set { Mapping.SourceName = value; }
        }

        public int SourceOrdinal
        {
            get { return Mapping.SourceOrdinal; }
            set { Mapping.SourceOrdinal = value; }
        }
    }
}
