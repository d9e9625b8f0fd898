using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Represents a column mapping used to set the column destination or source
    /// </summary>
    /// <typeparam name="TEntity">
    /// Entity Type to map
    /// </typeparam>
    public class BasicColumnMapping<TEntity> : ColumnMappingBase
    {
        /// <summary>
        /// Every public property below reads and writes this instance, so it is created inline to
        /// exist before any constructor body runs. Without it, the first property assignment in a
        /// constructor would throw a NullReferenceException. The field is not readonly. Assigning a
        /// new instance later points every property and Advanced at the new object, while
        /// references already taken from Advanced keep the old one.
        /// </summary>
        internal ColumnMapping<TEntity> InnerMapping = new ColumnMapping<TEntity>();

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        public BasicColumnMapping()
        {
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="columnName">
        /// Column name and source
        /// </param>
        public BasicColumnMapping(string columnName)
        {
            // One name serves both ends, so this mapping assumes the source member and the
            // destination column are spelled the same. To map differing names, use the two-string
            // constructor.
            this.DestinationName = columnName;
            this.SourceName = columnName;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="columnName">
        /// Column name and source
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey)
        {
            // Same single-name rule as the name-only constructor, with the primary key flag added
            // after both names are set.
            this.DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="columnName">
        /// Column name and source
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            // Same single-name rule, with only the direction set. IsPrimaryKey keeps whatever
            // default the inner mapping starts with.
            this.DestinationName = columnName;
            SourceName = columnName;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="columnName">
        /// Column name and source
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Same single-name rule. The key flag and the direction are both set here, so neither
            // relies on the inner default.
            this.DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceName">
        /// Source column name
        /// </param>
        /// <param name="destinationName">
        /// Destination column name
        /// </param>
        public BasicColumnMapping(string sourceName, string destinationName)
        {
            // The parameter order is source first, but destination is assigned first. Each
            // property writes its own member of the inner mapping, so swapping these two lines has
            // no effect at this level.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceOrdinal">
        /// Source column number
        /// </param>
        /// <param name="destinationOrdinal">
        /// Destination column number
        /// </param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            // Only the ordinals are set. The name and expression members keep the inner mapping's
            // defaults, so whatever reads this mapping must choose a column by ordinal when names
            // are absent.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceOrdinal">
        /// Source column number
        /// </param>
        /// <param name="destinationName">
        /// Destination column name
        /// </param>
        public BasicColumnMapping(int sourceOrdinal, string destinationName)
        {
            // Mixed addressing: the source is chosen by position and the destination by name. The
            // source name and the destination ordinal are left at their defaults.
            this.DestinationName = destinationName;
            this.SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceName">
        /// Source column name
        /// </param>
        /// <param name="destinationOrdinal">
        /// Destination column number
        /// </param>
        public BasicColumnMapping(string sourceName, int destinationOrdinal)
        {
            // Mixed addressing the other way round: the source is chosen by name and the
            // destination by position.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceName = sourceName;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceName">
        /// Source column name
        /// </param>
        /// <param name="destinationName">
        /// Destination column name
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            // Two explicit names plus the key flag. Direction is left at the inner default.
            this.DestinationName = destinationName;
            this.SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceOrdinal">
        /// Source column number
        /// </param>
        /// <param name="destinationOrdinal">
        /// Destination column number
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            // Ordinal pair plus the key flag. Names stay unset, as in the plain ordinal
            // constructor.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceName">
        /// Source column name
        /// </param>
        /// <param name="destinationName">
        /// Destination column name
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            // Two explicit names plus direction. IsPrimaryKey is left at the inner default.
            this.DestinationName = destinationName;
            SourceName = sourceName;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceOrdinal">
        /// Source column number
        /// </param>
        /// <param name="destinationOrdinal">
        /// Destination column number
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // Ordinal pair plus direction. Names and the key flag stay at their defaults.
            this.DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceName">
        /// Source column name
        /// </param>
        /// <param name="destinationName">
        /// Destination column name
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Fullest name-based form: every member this wrapper exposes is set except the
            // ordinals and the expressions.
            this.DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceOrdinal">
        /// Source column number
        /// </param>
        /// <param name="destinationOrdinal">
        /// Destination column number
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Fullest ordinal-based form. Names and expressions stay at their defaults.
            this.DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="columnExpression">
        /// Column expression
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression)
        {
            // The same expression instance is stored as both source and destination, so one
            // property selector names the member on both sides. Replacing one side later does not
            // change the other.
            this.DestinationExpression = columnExpression;
            this.SourceExpression = columnExpression;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="columnExpression">
        /// Column expression
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey)
        {
            // Shared expression for both sides, plus the key flag.
            this.DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="columnExpression">
        /// Column expression
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            // Shared expression for both sides, plus direction.
            this.DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="columnExpression">
        /// Column expression
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Shared expression for both sides, with the key flag and direction both set
            // explicitly.
            this.DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceExpression">
        /// Source column expression
        /// </param>
        /// <param name="destinationOrdinal">
        /// Destination column number
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal)
        {
            // The source is taken from the entity through the expression, and the destination is
            // chosen by position. DestinationExpression stays unset here, unlike the
            // single-expression constructors.
            this.DestinationOrdinal = destinationOrdinal;
            this.SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceExpression">
        /// Source column expression
        /// </param>
        /// <param name="destinationOrdinal">
        /// Destination column number
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            // Expression source with an ordinal destination, plus the key flag.
            this.DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceExpression">
        /// Source column expression
        /// </param>
        /// <param name="destinationOrdinal">
        /// Destination column number
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // Expression source with an ordinal destination, plus direction.
            this.DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceExpression">
        /// Source column expression
        /// </param>
        /// <param name="destinationOrdinal">
        /// Destination column number
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Expression source with an ordinal destination, with the key flag and direction both
            // set.
            this.DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceExpression">
        /// Source column expression
        /// </param>
        /// <param name="destinationName">
        /// Destination column name
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName)
        {
            // The source is taken from the entity through the expression, and the destination is
            // chosen by name. The destination ordinal keeps its default.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceExpression">
        /// Source column expression
        /// </param>
        /// <param name="destinationName">
        /// Destination column name
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            // Expression source with a named destination, plus the key flag.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceExpression">
        /// Source column expression
        /// </param>
        /// <param name="destinationName">
        /// Destination column name
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            // Expression source with a named destination, plus direction.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
            Direction = direction;
        }

        /// <summary>
        /// Initialize a new instance of the BasicColumnMapping class
        /// </summary>
        /// <param name="sourceExpression">
        /// Source column expression
        /// </param>
        /// <param name="destinationName">
        /// Destination column name
        /// </param>
        /// <param name="isPrimaryKey">
        /// Is Primary Key column?
        /// </param>
        /// <param name="direction">
        /// ColumnMappingDirection
        /// </param>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Expression source with a named destination, with the key flag and direction both
            // set.
            this.DestinationName = destinationName;
            this.SourceExpression = sourceExpression;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Access to advanced configuration.
        /// </summary>
        /// <value>
        /// Advanced access to mapping configuration.
        /// </value>
        public ColumnMapping<TEntity> Advanced
        {
            // Returns the live inner mapping rather than a copy. Settings changed here are the
            // ones the wrapper's properties report, and the reverse holds too.
            get { return this.InnerMapping; }
        }

        /// <summary>
        /// Destination column expression
        /// </summary>
        /// <value>
        /// Destination column expression
        /// </value>
        public Expression<Func<TEntity, object>> DestinationExpression
        {
            // Pure pass-through: this wrapper keeps no state of its own, so the getter always
            // reflects the latest value set through either this property or Advanced.
            get { return InnerMapping.DestinationExpression; }
            set { InnerMapping.DestinationExpression = value; }
        }

        /// <summary>
        /// Destination column name
        /// </summary>
        /// <value>
        /// Destination column name
        /// </value>
        public string DestinationName
        {
            // Pass-through to the inner mapping. The name-based constructors write here, and the
            // ordinal-only ones leave it untouched.
            get { return InnerMapping.DestinationName; }
            set { InnerMapping.DestinationName = value; }
        }

        /// <summary>
        /// Destination column number
        /// </summary>
        /// <value>
        /// Destination column number
        /// </value>
        public int DestinationOrdinal
        {
            // Pass-through to the inner mapping. Being an int, it always holds a value, so an
            // unset ordinal looks the same as whatever default the inner mapping assigns.
            get { return InnerMapping.DestinationOrdinal; }
            set { InnerMapping.DestinationOrdinal = value; }
        }

        /// <summary>
        /// Define Direction Enum (In, Out, or InputOutput)
        /// </summary>
        /// <value>
        /// Direction In, Out, or InputOutput
        /// </value>
        public ColumnMappingDirectionType Direction
        {
            // Pass-through to the inner mapping. Constructors without a direction argument never
            // write this, so the inner default applies.
            get { return InnerMapping.Direction; }
            set { InnerMapping.Direction = value; }
        }

        /// <summary>
        /// Is Primary Key column?
        /// </summary>
        /// <value>
        /// true if this instance is primary key; otherwise, false.
        /// </value>
        public bool IsPrimaryKey
        {
            // Pass-through to the inner mapping. Constructors without the flag leave the inner
            // default in place.
            get { return InnerMapping.IsPrimaryKey; }
            set { InnerMapping.IsPrimaryKey = value; }
        }

        /// <summary>
        /// Source column expression
        /// </summary>
        /// <value>
        /// Source column expression
        /// </value>
        public Expression<Func<TEntity, object>> SourceExpression
        {
            // Pass-through to the inner mapping. It shares an instance with DestinationExpression
            // only when the single-expression constructors were used.
            get { return InnerMapping.SourceExpression; }
            set { InnerMapping.SourceExpression = value; }
        }

        /// <summary>
        /// Source column name
        /// </summary>
        /// <value>
        /// Source column name
        /// </value>
        public string SourceName
        {
            // Pass-through to the inner mapping. The single-name constructors write the same
            // string here and to DestinationName.
            get { return InnerMapping.SourceName; }
            set { InnerMapping.SourceName = value; }
        }

        /// <summary>
        /// Source column number
        /// </summary>
        /// <value>
        /// Source column number
        /// </value>
        public int SourceOrdinal
        {
            // Pass-through to the inner mapping. As with DestinationOrdinal, an unset value cannot
            // be told apart from one set to the default.
            get { return InnerMapping.SourceOrdinal; }
            set { InnerMapping.SourceOrdinal = value; }
        }

        /// <summary>
        /// Hands out the same inner object as Advanced, typed as object so callers need not name
        /// ColumnMapping&lt;TEntity&gt;. Changes made through either reference show up in this
        /// wrapper's properties.
        /// </summary>
        public object InternalAdvanced => InnerMapping;
    }
}
