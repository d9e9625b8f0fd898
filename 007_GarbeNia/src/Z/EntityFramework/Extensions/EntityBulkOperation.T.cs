using System;
using System.Linq.Expressions;
using System.Data.Entity;
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    /// <summary>A bulk operation over the entities of a context.</summary>
    public class EntityBulkOperation<T> : BulkOperation<T> where T : class
    {
        /// <summary>Gets or sets the batch size of the data table.</summary>
        public int DataTableBatchSize { get; set; }

        /// <summary>How the columns are matched to the properties when they are mapped automatically.</summary>
        public AutoMapComparisonProperty AutoMapUsePropertyComparison { get; set; }

        /// <summary>How the output columns are matched to the properties when they are mapped automatically.</summary>
        public AutoMapComparisonProperty AutoMapOutputUsePropertyComparison { get; set; }

        /// <summary>The properties mapped automatically; stored as the column input expression.</summary>
        public Expression<Func<T, object>> AutoMapExpression
        {
            get { return ColumnInputExpression; }
            set { ColumnInputExpression = value; }
        }

        /// <summary>The properties read back automatically; stored as the column output expression.</summary>
        public Expression<Func<T, object>> AutoMapOutputExpression
        {
            get { return ColumnOutputExpression; }
            set { ColumnOutputExpression = value; }
        }

        internal EntityBulkOperation(DbContext context, Action<EntityBulkOperation<T>> options)
        {
            // Mapping errors are ignored by default for every entity operation, as for the
            // untyped EntityBulkOperation.
            IgnoreMappingErrors = true;

            if (EntityFrameworkManager.BulkOperationBuilder != null)
            {
                EntityFrameworkManager.BulkOperationBuilder(this);
            }

            // The caller's options run last, so a connection set there is kept.
            options?.Invoke(this);

            if (Connection == null)
            {
                Connection = context.Database.Connection;
                Transaction = DatabaseExtensions.GetDbTransaction(context.Database);
            }
        }
    }
}
