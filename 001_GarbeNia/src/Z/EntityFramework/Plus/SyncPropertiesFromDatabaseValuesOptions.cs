using System;
using System.Collections.Generic;
using System.Linq.Expressions;

// ReSharper disable once CheckNamespace
namespace Z.EntityFramework.Plus
{
    /// <summary>
    /// Options for the SyncPropertiesFromDatabaseValues method.
    /// </summary>
    public class SyncPropertiesFromDatabaseValuesOptions
    {
        /// <summary>Gets or sets the column primary keys.</summary>
        /// <value>The column primary keys.</value>
        public List<string> ColumnPrimaryKeyNames { get; set; }

        /// <summary>Gets or sets the ignore properties.</summary>
        /// <value>The ignore properties.</value>
        public List<string> IgnorePropertyNames { get; set; }

        /// <summary>Gets or sets the sync properties.</summary>
        /// <value>The sync properties.</value>
        public List<string> SyncPropertyNames { get; set; }

        /// <summary>Gets or sets the primary key and formula.</summary>
        /// <value>The primary key and formula.</value>
        public string PrimaryKeyAndFormula { get; set; }

        /// <summary>
        /// Copied onto the merge operation as-is only when options are passed; left unset when the
        /// options object is null.
        /// </summary>
        internal bool OutputValuesOnly { get; set; }

        /// <summary>
        /// Passed straight through to the merge operation alongside OutputValuesOnly; neither is
        /// set anywhere else in this method.
        /// </summary>
        internal bool InputValuesOnly { get; set; }
    }

    /// <summary>
    /// Options for the SyncPropertiesFromDatabaseValues method.
    /// </summary>
    /// <typeparam name="TEntity">Generic type parameter.</typeparam>
    public class SyncPropertiesFromDatabaseValuesOptions<TEntity> : SyncPropertiesFromDatabaseValuesOptions
        where TEntity : class
    {
        /// <summary>Gets or sets the column primary key expression.</summary>
        /// <value>The column primary key expression.</value>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression { get; set; }

        /// <summary>Gets or sets the sync property expression.</summary>
        /// <value>The sync property expression.</value>
        public Expression<Func<TEntity, object>> SyncPropertyExpression { get; set; }

        /// <summary>Gets or sets the ignore property expression.</summary>
        /// <value>The ignore property expression.</value>
        public Expression<Func<TEntity, object>> IgnorePropertyExpression { get; set; }
    }
}
