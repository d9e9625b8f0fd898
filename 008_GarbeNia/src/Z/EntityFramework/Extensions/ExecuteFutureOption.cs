namespace Z.EntityFramework.Extensions
{
    /// <summary>Options for executing future queries.</summary>
    public class ExecuteFutureOption
    {
        /// <summary>Gets or sets a value indicating whether use transaction.</summary>
        ///
        /// <value>true if use transaction, false if not.</value>
        public bool UseTransaction { get; set; }
    }
}
