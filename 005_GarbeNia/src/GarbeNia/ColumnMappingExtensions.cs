using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Provides a set of static methods for adding mapping to a List<BasicColumnMapping> using extension methods..
    /// </summary>
    public static class ColumnMappingExtensions
    {
        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn");
        /// </example>
        public static void Add(this List<BasicColumnMapping> list, string columnName)
        {
            // Each overload below only forwards its arguments to the matching BasicColumnMapping
            // constructor and appends the result, so the list keeps the order in which mappings
            // were added.
            list.Add(new BasicColumnMapping(columnName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", true);
        /// </example>
        public static void Add(this List<BasicColumnMapping> list, string columnName, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping(columnName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add(this List<BasicColumnMapping> list, string columnName, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping(columnName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", true, ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add(this List<BasicColumnMapping> list, string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping(columnName, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", "MyColumn");
        /// </example>
        public static void Add(this List<BasicColumnMapping> list, string sourceName, string destinationName)
        {
            list.Add(new BasicColumnMapping(sourceName, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add(0, 0);
        /// </example>
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, int destinationOrdinal)
        {
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column helper of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add(0, "MyColumn");
        /// </example>
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, string destinationName)
        {
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", 0);
        /// </example>
        public static void Add(this List<BasicColumnMapping> list, string sourceName, int destinationOrdinal)
        {
            list.Add(new BasicColumnMapping(sourceName, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", "MyColumn", true);
        /// </example>        
        public static void Add(this List<BasicColumnMapping> list, string sourceName, string destinationName, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping(sourceName, destinationName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add(0, 0, true);
        /// </example>
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationOrdinal, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", "MyColumn", ColumnMappingDirectionType.InputOutput);
        /// </example>           
        public static void Add(this List<BasicColumnMapping> list, string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping(sourceName, destinationName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add(0, 0, ColumnMappingDirectionType.InputOutput);
        /// </example>   
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationOrdinal, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", "MyColumn", true, ColumnMappingDirectionType.InputOutput);
        /// </example>   
        public static void Add(this List<BasicColumnMapping> list, string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping(sourceName, destinationName, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add(0, 0, true, ColumnMappingDirectionType.InputOutput);
        /// </example>   
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", ColumnMappingDirectionType.InputOutput);
        /// </example>   
        public static void Add<T>(this List<BasicColumnMapping<T>> list, string columnName)
        {
            // The generic overloads forward to BasicColumnMapping<T>. T is the mapped class, and
            // expression overloads take the source name from the member the lambda selects.
            list.Add(new BasicColumnMapping<T>(columnName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", true);
        /// </example>   
        public static void Add<T>(this List<BasicColumnMapping<T>> list, string columnName, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(columnName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", ColumnMappingDirectionType.InputOutput);
        /// </example>  
        public static void Add<T>(this List<BasicColumnMapping<T>> list, string columnName, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(columnName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", true, ColumnMappingDirectionType.InputOutput);
        /// </example>  
        public static void Add<T>(this List<BasicColumnMapping<T>> list, string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(columnName, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", "MyClass");
        /// </example>  
        public static void Add<T>(this List<BasicColumnMapping<T>> list, string sourceName, string destinationName)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, 0);
        /// </example>  
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column helper of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, "MyClass");
        /// </example>  
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, string destinationName)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", 0);
        /// </example>  
        public static void Add<T>(this List<BasicColumnMapping<T>> list, string sourceName, int destinationOrdinal)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", "MyClass", true);
        /// </example>     
        public static void Add<T>(this List<BasicColumnMapping<T>> list, string sourceName, string destinationName, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, 0, true);
        /// </example>   
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationOrdinal, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", "MyClass", ColumnMappingDirectionType.InputOutput);
        /// </example> 
        public static void Add<T>(this List<BasicColumnMapping<T>> list, string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, 0, ColumnMappingDirectionType.InputOutput);
        /// </example> 
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationOrdinal, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", "MyClass", true, ColumnMappingDirectionType.InputOutput);
        /// </example> 
        public static void Add<T>(this List<BasicColumnMapping<T>> list, string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationName, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, 0, true, ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnExpression">Expression to set the source column name and destination column name (required).</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty);
        /// </code>
        /// </example> 
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> columnExpression)
        {
            list.Add(new BasicColumnMapping<T>(columnExpression));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnExpression">Expression to set the source column name and destination column name (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, true);
        /// </code>
        /// </example> 
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(columnExpression, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnExpression">Expression to set the source column name and destination column name (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, ColumnMappingDirectionType.InputOutput);
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(columnExpression, direction));
        }
 
        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnExpression">Expression to set the source column name and destination column name (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, true, ColumnMappingDirectionType.InputOutput);
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(columnExpression, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, 0);
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, int destinationOrdinal)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, 0, true);
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationOrdinal, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, 0, ColumnMappingDirectionType.InputOutput);
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationOrdinal, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key..</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, 0, true, ColumnMappingDirectionType.InputOutput);
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationOrdinal, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, "MyColumn");
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, string destinationName)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, "MyColumn", true);
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, "MyColumn", ColumnMappingDirectionType.InputOutput);
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;BasicColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, "MyColumn", true, ColumnMappingDirectionType.InputOutput);
        /// </code>
        /// </example>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationName, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn");
        /// </example>   
        public static void Add(this List<ColumnMapping> list, string columnName)
        {
            // The ColumnMapping overloads mirror the BasicColumnMapping ones one for one. Keep
            // both sets in step when adding a new combination of arguments.
            list.Add(new ColumnMapping(columnName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", true);
        /// </example>   
        public static void Add(this List<ColumnMapping> list, string columnName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping(columnName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", ColumnMappingDirectionType.InputOutput);
        /// </example>   
        public static void Add(this List<ColumnMapping> list, string columnName, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(columnName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", true, ColumnMappingDirectionType.InputOutput);
        /// </example>   
        public static void Add(this List<ColumnMapping> list, string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(columnName, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", "MyColumn");
        /// </example>  
        public static void Add(this List<ColumnMapping> list, string sourceName, string destinationName)
        {
            list.Add(new ColumnMapping(sourceName, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add(0, 0);
        /// </example>  
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, int destinationOrdinal)
        {
            list.Add(new ColumnMapping(sourceOrdinal, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column helper of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add(0, "MyColumn");
        /// </example>  
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, string destinationName)
        {
            list.Add(new ColumnMapping(sourceOrdinal, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", 0);
        /// </example>  
        public static void Add(this List<ColumnMapping> list, string sourceName, int destinationOrdinal)
        {
            list.Add(new ColumnMapping(sourceName, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", "MyColumn", true);
        /// </example>  
        public static void Add(this List<ColumnMapping> list, string sourceName, string destinationName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping(sourceName, destinationName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add(0, 0, true);
        /// </example>  
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping(sourceOrdinal, destinationOrdinal, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", "MyColumn", ColumnMappingDirectionType.InputOutput);
        /// </example>  
        public static void Add(this List<ColumnMapping> list, string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(sourceName, destinationName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add(0, 0, ColumnMappingDirectionType.InputOutput);
        /// </example>  
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(sourceOrdinal, destinationOrdinal, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add("MyColumn", "MyColumn", true, ColumnMappingDirectionType.InputOutput);
        /// </example>  
        public static void Add(this List<ColumnMapping> list, string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(sourceName, destinationName, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add(0, 0, true, ColumnMappingDirectionType.InputOutput);
        /// </example>  
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass");
        /// </example>  
        public static void Add<T>(this List<ColumnMapping<T>> list, string columnName)
        {
            // These forward to ColumnMapping<T> with the same argument combinations as the
            // non-generic ColumnMapping overloads.
            list.Add(new ColumnMapping<T>(columnName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", true);
        /// </example>  
        public static void Add<T>(this List<ColumnMapping<T>> list, string columnName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(columnName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", ColumnMappingDirectionType.InputOutput);
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, string columnName, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(columnName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnName">Column name in the database table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", true, ColumnMappingDirectionType.InputOutput);
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(columnName, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", "MyClass");
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, string sourceName, string destinationName)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, 0);
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column helper of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, "MyClass");
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, string destinationName)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", 0);
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, string sourceName, int destinationOrdinal)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", "MyClass", true);
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, string sourceName, string destinationName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, 0, true);
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationOrdinal, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", "MyClass", ColumnMappingDirectionType.InputOutput);
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, 0, ColumnMappingDirectionType.InputOutput);
        /// </example> 
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationOrdinal, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceName">Source column name in the **DataTable** (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;("MyClass", "MyClass", true, ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationName, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceOrdinal">Source column ordinal in the **DataTable** (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(0, 0, true, ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnExpression">Expression to set the source column name and destination column name (required).</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty);
        /// </code>
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> columnExpression)
        {
            // With one expression, that member supplies both the source and the destination column
            // name.
            list.Add(new ColumnMapping<T>(columnExpression));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnExpression">Expression to set the source column name and destination column name (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// <code>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, true);
        /// </code>
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(columnExpression, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnExpression">Expression to set the source column name and destination column name (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(columnExpression, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="columnExpression">Expression to set the source column name and destination column name (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, true, ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(columnExpression, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, 0);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, int destinationOrdinal)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationOrdinal));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, 0, true);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationOrdinal, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, 0, ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationOrdinal, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationOrdinal">Destination column ordinal of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, 0, true, ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationOrdinal, isPrimaryKey, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, "MyColumn");
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, string destinationName)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationName));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, "MyColumn", true);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationName, isPrimaryKey));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, "MyColumn", ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationName, direction));
        }

        /// <summary>
        /// Add a column to an existing **List&lt;ColumnMapping&gt;** class.
        /// </summary>
        /// <typeparam name="T">Type of the property in the class to map (required).</typeparam>
        /// <param name="list">Existing list to extent with Add method (required).</param>
        /// <param name="sourceExpression">Expression to set the source column name (required).</param>
        /// <param name="destinationName">Destination column name of the target table (required).</param>
        /// <param name="isPrimaryKey">Determine if the column is a primary key.</param>
        /// <param name="direction">Specifies how a parameter is used.</param>
        /// <example>
        /// ColumnMappings.Add&lt;MyClass&gt;(x => x.MyProperty, "MyColumn", true, ColumnMappingDirectionType.InputOutput);
        /// </example>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationName, isPrimaryKey, direction));
        }

    }
}
