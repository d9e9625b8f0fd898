using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Deletes the rows of a set by their keys with one bulk delete. A key is a value (single key),
    /// an array of values in the order of the key properties (composite key), or an object whose
    /// properties carry the key names.
    /// </summary>
    internal class DeleteByKeyExecutor<T> where T : class
    {
        private readonly DbSet<T> set;
        private readonly IEnumerable<object> keyValues;
        private DbContext context;
        private List<T> entities;

        internal DeleteByKeyExecutor(DbSet<T> set, IEnumerable<object> keyValues)
        {
            this.set = set;
            this.keyValues = keyValues;
        }

        /// <summary>Builds one entity of T per key, holding only its key values.</summary>
        internal void Prepare()
        {
            context = QueryTarget.GetDbContext(set);
            var entityType = ModelResourceExtensions.GetConceptualEntityType(context, ObjectContext.GetObjectType(typeof(T)).Name);
            while (entityType.BaseType != null)
            {
                entityType = entityType.BaseType;
            }

            var keyProperties = entityType.Properties.Where(x => x.IsPrimaryKey).Select(x => typeof(T).GetProperty(x.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)).ToList();

            entities = new List<T>();
            foreach (var key in keyValues)
            {
                var entity = (T)Activator.CreateInstance(typeof(T), true);
                var values = KeyValuesOf(key, keyProperties);

                if (values.Length != keyProperties.Count)
                {
                    throw new Exception(string.Format("Oops! The key of '{0}' has {1} value(s), but {2} were given.", typeof(T).Name, keyProperties.Count, values.Length));
                }

                for (var i = 0; i < values.Length; i++)
                {
                    keyProperties[i].SetValue(entity, ObjectExtensions.ConvertToType(values[i], keyProperties[i].PropertyType), null);
                }

                entities.Add(entity);
            }
        }

        private static object[] KeyValuesOf(object key, List<PropertyInfo> keyProperties)
        {
            if (key is object[] array)
            {
                return array;
            }

            // An object carrying the key names gives its values in the key order.
            var type = key.GetType();
            if (!type.IsPrimitive && type != typeof(string) && type != typeof(Guid) && type != typeof(decimal) && type != typeof(DateTime) && keyProperties.All(x => type.GetProperty(x.Name) != null))
            {
                return keyProperties.Select(x => type.GetProperty(x.Name).GetValue(key, null)).ToArray();
            }

            return new[] { key };
        }

        /// <summary>Deletes the rows and returns how many were deleted.</summary>
        internal int Execute()
        {
            return entities.Count == 0 ? 0 : Execute(CreateOperation(context));
        }

        /// <summary>The delete operation: it counts the rows it deletes.</summary>
        internal static EntityBulkOperation<T> CreateOperation(DbContext context)
        {
            return new EntityBulkOperation<T>(context, x => x.UseRowsAffected = true);
        }

        /// <summary>Deletes the prepared entities with the given operation (see CreateOperation) and disposes it.</summary>
        internal int Execute(EntityBulkOperation<T> operation)
        {
            using (operation)
            {
                if (entities.Count == 0)
                {
                    return 0;
                }

                BulkExecutor3.BulkDelete(context, operation, entities);
                return operation.ResultInfo.RowsAffected;
            }
        }

        /// <summary>The context of the set, known once Prepare has run.</summary>
        internal DbContext Context
        {
            get { return context; }
        }

        internal Task<int> ExecuteAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() => Execute(), cancellationToken);
        }
    }
}
