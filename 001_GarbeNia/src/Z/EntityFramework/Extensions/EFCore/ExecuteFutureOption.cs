/*
 * Holds one settable flag, UseTransaction, which defaults to false when not set.
 */
namespace Z.EntityFramework.Extensions.EFCore
{
    public class ExecuteFutureOption
    {
        public bool UseTransaction { get; set; }
    }
}
