
namespace Z.EntityFramework.Extensions 
{
    /// <summary>
    /// Represents the <see cref="ExecuteFuture"/> optional parameters.
    /// </summary>
    public class ExecuteFutureOption
    {
        /// <summary>
        /// Gets or sets a value indicating whether the execution will be performed within a transaction.
        /// </summary>
        /// <value>A value indicating whether the execution will be performed within a transaction.</value>
        public bool UseTransaction { get; set; }
    }
}
