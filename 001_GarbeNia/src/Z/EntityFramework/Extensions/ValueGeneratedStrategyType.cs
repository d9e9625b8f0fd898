namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Defines the different strategies that can trigger a value generation for a property.
    /// </summary>
    public enum ValueGeneratedStrategyType
    {
        /// <summary>
        /// The value is never generated, you must always set a value.
        /// </summary>
        None,

        /// <summary>
        /// The value is generated when the entity is added to your database.
        /// </summary>
        OnAdd,

        /// <summary>
        /// The value is generated when the entity is updated in your database.
        /// </summary>
        OnUpdate,

        /// <summary>
        /// The value is generated when the entity is added or updated in your database.
        /// </summary>
        OnAddOrUpdate
    }
}
