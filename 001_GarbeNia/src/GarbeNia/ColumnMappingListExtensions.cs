using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Add overloads for column mapping lists, so a mapping can be written in one call (a single
    /// name or member stands for both the source and the destination column):
    /// <c>ColumnMappings.Add("Id", true)</c> or <c>ColumnMappings.Add(x => x.Name, "FullName")</c>.
    /// </summary>
    public static class ColumnMappingListExtensions
    {
        public static void Add(this List<ColumnMapping> list, string columnName)
            => list.Add(new ColumnMapping(columnName));

        public static void Add(this List<ColumnMapping> list, string columnName, bool isPrimaryKey)
            => list.Add(new ColumnMapping(columnName) { IsPrimaryKey = isPrimaryKey });

        public static void Add(this List<ColumnMapping> list, string columnName, ColumnMappingDirectionType direction)
            => list.Add(new ColumnMapping(columnName, direction));

        public static void Add(this List<ColumnMapping> list, string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
            => list.Add(new ColumnMapping(columnName, direction) { IsPrimaryKey = isPrimaryKey });

        public static void Add(this List<ColumnMapping> list, string sourceName, string destinationName)
            => list.Add(new ColumnMapping { SourceName = sourceName, DestinationName = destinationName });

        public static void Add(this List<ColumnMapping> list, string sourceName, string destinationName, bool isPrimaryKey)
            => list.Add(new ColumnMapping { SourceName = sourceName, DestinationName = destinationName, IsPrimaryKey = isPrimaryKey });

        public static void Add(this List<ColumnMapping> list, string sourceName, string destinationName, ColumnMappingDirectionType direction)
            => list.Add(new ColumnMapping { SourceName = sourceName, DestinationName = destinationName, Direction = direction });

        public static void Add(this List<ColumnMapping> list, string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
            => list.Add(new ColumnMapping { SourceName = sourceName, DestinationName = destinationName, IsPrimaryKey = isPrimaryKey, Direction = direction });

        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, int destinationOrdinal)
            => list.Add(new ColumnMapping { SourceOrdinal = sourceOrdinal, DestinationOrdinal = destinationOrdinal });

        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, string destinationName)
            => list.Add(new ColumnMapping { SourceOrdinal = sourceOrdinal, DestinationName = destinationName });

        public static void Add(this List<ColumnMapping> list, string sourceName, int destinationOrdinal)
            => list.Add(new ColumnMapping { SourceName = sourceName, DestinationOrdinal = destinationOrdinal });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, string columnName)
            => list.Add(new ColumnMapping<TEntity> { SourceName = columnName, DestinationName = columnName });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, string columnName, bool isPrimaryKey)
            => list.Add(new ColumnMapping<TEntity> { SourceName = columnName, DestinationName = columnName, IsPrimaryKey = isPrimaryKey });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, string sourceName, string destinationName)
            => list.Add(new ColumnMapping<TEntity> { SourceName = sourceName, DestinationName = destinationName });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, string sourceName, string destinationName, bool isPrimaryKey)
            => list.Add(new ColumnMapping<TEntity> { SourceName = sourceName, DestinationName = destinationName, IsPrimaryKey = isPrimaryKey });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, Expression<Func<TEntity, object>> sourceExpression)
            => list.Add(new ColumnMapping<TEntity> { SourceExpression = sourceExpression, DestinationExpression = sourceExpression });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, Expression<Func<TEntity, object>> sourceExpression, bool isPrimaryKey)
            => list.Add(new ColumnMapping<TEntity> { SourceExpression = sourceExpression, DestinationExpression = sourceExpression, IsPrimaryKey = isPrimaryKey });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, Expression<Func<TEntity, object>> sourceExpression, string destinationName)
            => list.Add(new ColumnMapping<TEntity> { SourceExpression = sourceExpression, DestinationName = destinationName });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
            => list.Add(new ColumnMapping<TEntity> { SourceExpression = sourceExpression, DestinationName = destinationName, IsPrimaryKey = isPrimaryKey });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, Expression<Func<TEntity, object>> sourceExpression, ColumnMappingDirectionType direction)
            => list.Add(new ColumnMapping<TEntity> { SourceExpression = sourceExpression, DestinationExpression = sourceExpression, Direction = direction });

        public static void Add<TEntity>(this List<ColumnMapping<TEntity>> list, Expression<Func<TEntity, object>> sourceExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
            => list.Add(new ColumnMapping<TEntity> { SourceExpression = sourceExpression, DestinationExpression = sourceExpression, IsPrimaryKey = isPrimaryKey, Direction = direction });
    }
}
