using System;
using System.Runtime.Caching;
using System.Data.Common;
using System.Linq.Expressions;

namespace GarbeNia
{
	/// <summary>A basic column mapping.</summary>
	/// <typeparam name="TEntity">Type of the entity.</typeparam>
	public class BasicColumnMapping<TEntity> : ColumnMappingBase
	{
		/// <summary>The advanced.</summary>
		internal ColumnMapping<TEntity> advancedMapping = new ColumnMapping<TEntity>();

		/// <summary>Initializes a new instance of the <see cref="BasicColumnMapping{TEntity}" /> class.</summary>
		public BasicColumnMapping()
		{
		}

		/// <summary>
		/// A single name fills both the source and destination sides, so this mapping assumes the
		/// source member and the table column share that name.
		/// </summary>
		public BasicColumnMapping(string columnName)
		{
			// Every property here writes into advancedMapping, so the order of assignments in
			// these constructors does not change the result.
			DestinationName = columnName;
			SourceName = columnName;
		}

		/// <summary>Constructor.</summary>
		/// <param name="columnName">  Name of the column.</param>
		/// <param name="isPrimaryKey">true if this object is primary key.</param>
		public BasicColumnMapping(string columnName, bool isPrimaryKey)
		{
			// Same-name mapping as above, with the key flag added.
			DestinationName = columnName;
			SourceName = columnName;
			IsPrimaryKey = isPrimaryKey;
		}

		/// <summary>Constructor.</summary>
		/// <param name="columnName">Name of the column.</param>
		/// <param name="direction">The direction.</param>
		public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction)
		{
			// Same-name mapping as above, with the direction added.
			DestinationName = columnName;
			SourceName = columnName;
			Direction = direction;
		}

		/// <summary>Constructor.</summary>
		/// <param name="columnName">  Name of the column.</param>
		/// <param name="isPrimaryKey">true if this object is primary key.</param>
		/// <param name="direction">   The direction.</param>
		public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
		{
			// Same-name mapping with both the key flag and the direction set.
			DestinationName = columnName;
			SourceName = columnName;
			IsPrimaryKey = isPrimaryKey;
			Direction = direction;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceName">      Name of the source column.</param>
		/// <param name="destinationName"> Name of the destination column.</param>
		public BasicColumnMapping(string sourceName, string destinationName)
		{
			// The source and destination names are kept separately, so a member can be written to
			// a column with a different name.
			DestinationName = destinationName;
			SourceName = sourceName;
		}

		/// <summary>
		/// Only ordinals are set and both names are left as ColumnMapping initializes them, so the
		/// two sides are matched by position.
		/// </summary>
		public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal)
		{
			// The argument order is source then destination, but assignment starts with the
			// destination, which is harmless because each setter touches its own field.
			DestinationOrdinal = destinationOrdinal;
			SourceOrdinal = sourceOrdinal;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceOrdinal">   Ordinal of the source column.</param>
		/// <param name="destinationName"> Name of the destination column.</param>
		public BasicColumnMapping(int sourceOrdinal, string destinationName)
		{
			// This mixes addressing styles: the source is found by position and the destination by
			// name.
			DestinationName = destinationName;
			SourceOrdinal = sourceOrdinal;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceName">         Name of the source column.</param>
		/// <param name="destinationOrdinal"> Ordinal of the destination column.</param>
		public BasicColumnMapping(string sourceName, int destinationOrdinal)
		{
			// The reverse mix: the source is found by name and the destination by position.
			DestinationOrdinal = destinationOrdinal;
			SourceName = sourceName;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceName">      Name of the source column.</param>
		/// <param name="destinationName"> Name of the destination column.</param>
		/// <param name="isPrimaryKey">    true if this object is primary key.</param>
		public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
		{
			// These are two-name mappings flagged as key columns.
			DestinationName = destinationName;
			SourceName = sourceName;
			IsPrimaryKey = isPrimaryKey;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceOrdinal">      Ordinal of the source column.</param>
		/// <param name="destinationOrdinal"> Ordinal of the destination column.</param>
		/// <param name="isPrimaryKey">       true if this object is primary key.</param>
		public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
		{
			// These are ordinal-only mappings flagged as key columns.
			DestinationOrdinal = destinationOrdinal;
			IsPrimaryKey = isPrimaryKey;
			SourceOrdinal = sourceOrdinal;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceName">      Name of the source column.</param>
		/// <param name="destinationName"> Name of the destination column.</param>
		/// <param name="direction">       The direction.</param>
		public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
		{
			// These are two-name mappings with an explicit direction, so the key flag stays at the
			// ColumnMapping default.
			DestinationName = destinationName;
			Direction = direction;
			SourceName = sourceName;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceOrdinal">      Ordinal of the source column.</param>
		/// <param name="destinationOrdinal"> Ordinal of the destination column.</param>
		/// <param name="direction">          The direction.</param>
		public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
		{
			// These are ordinal-only mappings with an explicit direction, so the key flag stays at
			// the ColumnMapping default.
			DestinationOrdinal = destinationOrdinal;
			Direction = direction;
			SourceOrdinal = sourceOrdinal;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceName">      Name of the source column.</param>
		/// <param name="destinationName"> Name of the destination column.</param>
		/// <param name="isPrimaryKey">    true if this object is primary key.</param>
		/// <param name="direction">       The direction.</param>
		public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
		{
			// This is the fullest name-based form, setting names, key flag and direction.
			DestinationName = destinationName;
			IsPrimaryKey = isPrimaryKey;
			SourceName = sourceName;
			Direction = direction;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceOrdinal">      Ordinal of the source column.</param>
		/// <param name="destinationOrdinal"> Ordinal of the destination column.</param>
		/// <param name="isPrimaryKey">       true if this object is primary key.</param>
		/// <param name="direction">          The direction.</param>
		public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
		{
			// This is the fullest ordinal-based form, setting ordinals, key flag and direction.
			DestinationOrdinal = destinationOrdinal;
			Direction = direction;
			IsPrimaryKey = isPrimaryKey;
			SourceOrdinal = sourceOrdinal;
		}

		/// <summary>Constructor.</summary>
		/// <param name="columnExpression">The column expression.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression)
		{
			// One expression serves as both the source and the destination, so the mapped member
			// must also identify the column.
			DestinationExpression = columnExpression;
			SourceExpression = columnExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="columnExpression">The column expression.</param>
		/// <param name="isPrimaryKey">    true if this object is primary key.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey)
		{
			// This is the shared-expression form with the key flag set.
			DestinationExpression = columnExpression;
			IsPrimaryKey = isPrimaryKey;
			SourceExpression = columnExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="columnExpression">The column expression.</param>
		/// <param name="direction">       The direction.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction)
		{
			// This is the shared-expression form with the direction set.
			DestinationExpression = columnExpression;
			Direction = direction;
			SourceExpression = columnExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="columnExpression">The column expression.</param>
		/// <param name="isPrimaryKey">    true if this object is primary key.</param>
		/// <param name="direction">       The direction.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
		{
			// This is the shared-expression form with both the key flag and the direction set.
			DestinationExpression = columnExpression;
			Direction = direction;
			IsPrimaryKey = isPrimaryKey;
			SourceExpression = columnExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceExpression">   The source expression.</param>
		/// <param name="destinationOrdinal"> Ordinal of the destination column.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal)
		{
			// The source is read through the expression, and the destination is chosen by
			// position.
			DestinationOrdinal = destinationOrdinal;
			SourceExpression = sourceExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceExpression">   The source expression.</param>
		/// <param name="destinationOrdinal"> Ordinal of the destination column.</param>
		/// <param name="isPrimaryKey">       true if this object is primary key.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
		{
			// This is the expression-to-ordinal form with the key flag set.
			DestinationOrdinal = destinationOrdinal;
			IsPrimaryKey = isPrimaryKey;
			SourceExpression = sourceExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceExpression">   The source expression.</param>
		/// <param name="destinationOrdinal"> Ordinal of the destination column.</param>
		/// <param name="direction">          The direction.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
		{
			// This is the expression-to-ordinal form with the direction set.
			DestinationOrdinal = destinationOrdinal;
			Direction = direction;
			SourceExpression = sourceExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceExpression">   The source expression.</param>
		/// <param name="destinationOrdinal"> Ordinal of the destination column.</param>
		/// <param name="isPrimaryKey">       true if this object is primary key.</param>
		/// <param name="direction">          The direction.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
		{
			// This is the expression-to-ordinal form with the key flag and the direction set.
			DestinationOrdinal = destinationOrdinal;
			Direction = direction;
			IsPrimaryKey = isPrimaryKey;
			SourceExpression = sourceExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceExpression">The source expression.</param>
		/// <param name="destinationName">  Name of the destination column.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName)
		{
			// The source is read through the expression, and the destination is chosen by name.
			DestinationName = destinationName;
			SourceExpression = sourceExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceExpression">The source expression.</param>
		/// <param name="destinationName">  Name of the destination column.</param>
		/// <param name="isPrimaryKey">     true if this object is primary key.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
		{
			// This is the expression-to-name form with the key flag set.
			DestinationName = destinationName;
			IsPrimaryKey = isPrimaryKey;
			SourceExpression = sourceExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceExpression">The source expression.</param>
		/// <param name="destinationName">  Name of the destination column.</param>
		/// <param name="direction">        The direction.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
		{
			// This is the expression-to-name form with the direction set.
			DestinationName = destinationName;
			Direction = direction;
			SourceExpression = sourceExpression;
		}

		/// <summary>Constructor.</summary>
		/// <param name="sourceExpression">The source expression.</param>
		/// <param name="destinationName">  Name of the destination column.</param>
		/// <param name="isPrimaryKey">     true if this object is primary key.</param>
		/// <param name="direction">        The direction.</param>
		public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
		{
			// This is the expression-to-name form with the key flag and the direction set.
			DestinationName = destinationName;
			IsPrimaryKey = isPrimaryKey;
			Direction = direction;
			SourceExpression = sourceExpression;
		}

		/// <summary>Gets the advanced.</summary>
		///
		/// <value>The advanced.</value>
		public ColumnMapping<TEntity> Advanced
		{
			// This returns the same instance this wrapper writes to, so changes made through
			// Advanced and through this class are always seen by both.
			get { return advancedMapping; }
		}

		/// <summary>Gets or sets the destination expression.</summary>
		///
		/// <value>The destination expression.</value>
		public Expression<Func<TEntity, object>> DestinationExpression
		{
			// The expressions go through ColumnMapping properties, while the names, ordinals,
			// direction and key flag write its fields directly.
			get { return advancedMapping.DestinationExpression; }
			set { advancedMapping.DestinationExpression = value; }
		}

		/// <summary>Gets or sets the destination column name.</summary>
		///
		/// <value>Name of the destination column.</value>
		public string DestinationName
		{
			get { return advancedMapping.destinationName; }
			set { advancedMapping.destinationName = value; }
		}

		/// <summary>Gets or sets the destination ordinal.</summary>
		///
		/// <value>The destination column ordinal.</value>
		public int DestinationOrdinal
		{
			get { return advancedMapping.destinationOrdinal; }
			set { advancedMapping.destinationOrdinal = value; }
		}

		/// <summary>Gets or sets the direction.</summary>
		///
		/// <value>The direction.</value>
		public ColumnMappingDirectionType Direction
		{
			get { return advancedMapping.direction; }
			set { advancedMapping.direction = value; }
		}

		/// <summary>Gets or sets the value indicating if this column mapping is a primary key.</summary>
		///
		/// <value>true if this object is primary key, false if not.</value>
		public bool IsPrimaryKey
		{
			get { return advancedMapping.isPrimaryKey; }
			set { advancedMapping.isPrimaryKey = value; }
		}

		/// <summary>Gets or sets the source expression.</summary>
		///
		/// <value>The source expression.</value>
		public Expression<Func<TEntity, object>> SourceExpression
		{
			get { return advancedMapping.SourceExpression; }
			set { advancedMapping.SourceExpression = value; }
		}

		/// <summary>Gets or sets the Source column name.</summary>
		///
		/// <value>Name of the source column.</value>
		public string SourceName
		{
			get { return advancedMapping.sourceName; }
			set { advancedMapping.sourceName = value; }
		}

		/// <summary>Gets or sets the Source ordinal.</summary>
		///
		/// <value>The source ordinal.</value>
		public int SourceOrdinal
		{
			get { return advancedMapping.sourceOrdinal; }
			set { advancedMapping.sourceOrdinal = value; }
		}

		/// <summary>Gets the internal advanced.</summary>
		///
		/// <value>The internal advanced.</value>
		public object InternalAdvanced
		{
			// This exposes the same advancedMapping instance as Advanced, typed as object.
			get { return advancedMapping; }
		}
	}
}
