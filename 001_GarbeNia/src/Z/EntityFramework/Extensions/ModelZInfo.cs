using System;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Z.EntityFramework.Extensions
{
    /// <summary>A model's entity types by CLR type, looked up once per type.</summary>
    public class ModelZInfo
    {
        private readonly ConcurrentDictionary<Type, IEntityType> entityTypes = new ConcurrentDictionary<Type, IEntityType>();

        public ModelZInfo(IModel model)
        {
            InnerModel = model;
        }

        public IModel InnerModel { get; }

        /// <summary>The entity type of a CLR type, or null. A type shared by several entity types gives none.</summary>
        public IEntityType FindEntityType(Type type)
        {
            return entityTypes.GetOrAdd(type, x => InnerModel.FindEntityType(x));
        }
    }
}
